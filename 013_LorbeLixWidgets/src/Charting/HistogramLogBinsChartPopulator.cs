/*
 * Plots a log-bin histogram against time difference. The main Y title depends on the
 * HistogramNormalization value, and the monitor chart shows a counter trace as lines.
 */
using System.Collections.Generic;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

internal class HistogramLogBinsChartPopulator : YyChartPopulator<HistogramNormalization>
{
    /// <summary>
    /// None labels raw counts per bin. MeanCountRate labels normalized g(2), written with a hair
    /// space, an italic mathematical g and a superscript (2).
    /// </summary>
    public override Dictionary<HistogramNormalization, string> MainYAxisTitles { get; } =
        new()
        {
            [HistogramNormalization.None] = "Counts/bin",
            [HistogramNormalization.SecondOrderCoherence] = "Normalized correlation g(2)".Replace("g(2)", "\u200a𝒈⁽²⁾"),
        };

    public override string MainXAxisTitle => "Time differences (s)";
    protected override string MainYAxisPropertyName => "Normalization";

    public HistogramLogBinsChartPopulator(
        SciChartSurface mainChart,
        SciChartSurface monitorChart,
        HistogramLogBinsMeasurement measurement
    )
        : base(mainChart, monitorChart, measurement)
    {
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // All items are drawn together, so every series shares the single Y title chosen for the
        // current normalization.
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
