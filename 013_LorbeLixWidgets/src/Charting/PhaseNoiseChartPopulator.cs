/*
 * Plots phase noise in dBc/Hz against frequency offset as one line series per update. The monitor
 * chart shows a counter trace drawn as lines.
 */
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

internal class PhaseNoiseChartPopulator : YChartPopulator
{
    public PhaseNoiseChartPopulator(
        SciChartSurface mainChart,
        SciChartSurface monitorChart,
        PhaseNoiseMeasurement measurement
    )
        : base(mainChart, monitorChart, measurement)
    {
    }

    public override string MainXAxisTitle => "Frequency offset (Hz)";

    public override string MainYAxisTitle => "Phase noise (dBc/Hz)";

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // Exactly one data item is expected, and only data[0] is drawn, as line series using the
        // populator's ColorIndices.
        Checker.ShouldBe(data.Count == 1);
        ChartUtilities.Assign<FastLineRenderableSeries>(
            _mainChart,
            data[0].DataSeries,
            32,
            ColorIndices
        );
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        // The base class turns the monitor object into a counter series, which is drawn here as
        // lines.
        ChartUtilities.Assign<FastLineRenderableSeries>(
            _monitorChart,
            GetCounterDataSeries(monitorData)
        );
    }
}
