/*
 * Plots a time-difference histogram as counts per bin. All result items pass through
 * GetLinesAndFittedCurves to the main chart, and the monitor chart shows a counter trace as lines.
 */
using LorbeLix.Foundation;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

internal class HistogramChartPopulator : YChartPopulator
{
    public override string MainXAxisTitle => "Time differences (s)";
    public override string MainYAxisTitle => "Counts per bin";

    public HistogramChartPopulator(
        SciChartSurface mainChart,
        SciChartSurface monitorChart,
        HistogramMeasurement measurement
    )
        : base(mainChart, monitorChart, measurement)
    {
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // Takes the whole list, so several items are drawn together, with no check for exactly one
        // item.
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
