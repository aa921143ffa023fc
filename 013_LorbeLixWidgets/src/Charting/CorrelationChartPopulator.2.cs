/*
 * Plots correlation histograms on the main chart and counter data on the monitor chart, both as
 * line series. The main y-axis title has two entries keyed by bool, raw counts per bin and
 * normalized g(2). The entry is chosen through the Normalized property named by
 * MainYAxisPropertyName.
 */
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Widgets.Charting;

internal class CorrelationChartPopulator : YyChartPopulator<bool> {
    private readonly CorrelationMeasurement.CorrelationConfiguration _configuration;
    public override Dictionary<bool, string> MainYAxisTitles { get; } = new() {
        [false] = "Counts per bin",
        [true] = "Normalized correlation g(2)".Replace("g(2)", "\u200A𝒈⁽²⁾")
    };

    public override string MainXAxisTitle => "Time differences (s)";

    protected override string MainYAxisPropertyName => nameof(CorrelationMeasurement.Normalized);

    public CorrelationChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart,
        CorrelationMeasurement measurement)
        : base(mainChart, monitorChart, measurement) {
        _configuration = measurement.Configuration;
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data) {
        // The series of every data item are flattened into one array so all are drawn together on
        // the main chart.
        var mainDataSeries = data.SelectMany(d => d.DataSeries).ToArray();
        _mainChart.Assign<FastLineRenderableSeries>(mainDataSeries, 32);
    }

    public override void UpdateMonitorChart(object monitorData) {
        _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData), 32);
    }
}
