/*
 * Draws counts per bin number on the main chart and counter data on the monitor chart, both as
 * line series. It accepts any IMeasurement rather than one particular measurement type.
 */
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Widgets.Charting;

internal class CountBetweenMarkersChartPopulator : YChartPopulator {
    public override string MainXAxisTitle => "Bin number";

    public override string MainYAxisTitle => "Counts per bin";

    public CountBetweenMarkersChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart,
        IMeasurement measurement)
        : base(mainChart, monitorChart, measurement) {
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data) {
        // Exactly one data item is expected, and only the series of data[0] are plotted.
        Checker.ShouldBe(data.Count == 1);
        _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries, 32);
    }

    public override void UpdateMonitorChart(object monitorData) {
        _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData), 32);
    }
}
