/*
 * Plots a start-stop measurement: the main chart gets every data series from all inputs, and the
 * monitor chart gets the counter or frequency series, both assigned as fast line series.
 */
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;

namespace LorbeLix.Widgets.Charting;

internal class StartStopChartPopulator : YChartPopulator
{
    public override string MainXAxisTitle => "Time (s)";
    public override string MainYAxisTitle => "Counts per bin";

    public StartStopChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, StartStopMeasurement measurement) : base(mainChart, monitorChart, measurement)
    { }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // Flattening keeps input order: all series of data[0] come first, then those of data[1],
        // and so on.
        var dataSeries = data.SelectMany(d => d.DataSeries).ToArray();

        ChartUtilities.Assign<FastLineRenderableSeries>(_mainChart, dataSeries, 32);
    }

    public override void UpdateMonitorChart(object? monitorData)
    {
        var dataSeries = GetCounterDataSeries(monitorData);
        ChartUtilities.Assign<FastLineRenderableSeries>(_monitorChart, dataSeries, 32);
    }
}
