/*
 * Plots heralded g(2) against time difference on the main chart, with a live counter trace drawn
 * as lines on the monitor chart.
 */
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

internal class HeraldedG2ChartPopulator : YChartPopulator
{
    public HeraldedG2ChartPopulator(
        SciChartSurface mainChart,
        SciChartSurface monitorChart,
        HeraldedG2Measurement measurement
    )
        : base(mainChart, monitorChart, measurement)
    {
    }

    public override string MainXAxisTitle => "Time differences (s)";

    /// <summary>
    /// Replaces the plain text g(2) with a hair space, an italic mathematical g and a superscript
    /// (2), so the title shows the symbol.
    /// </summary>
    public override string MainYAxisTitle => "Heralded g(2)".Replace("g(2)", "\u200a𝒈⁽²⁾");

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // All items in data go through together; there is no single-item check as in
        // PhaseNoiseChartPopulator.
        ChartUtilities.Assign(
            _mainChart,
            GetLinesAndFittedCurves(data)
        );
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        ChartUtilities.Assign<FastLineRenderableSeries>(
            _monitorChart,
            GetCounterDataSeries(monitorData)
        );
    }
}
