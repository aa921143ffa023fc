/*
 * Draws a phase noise spectrum. The single incoming data set is plotted as lines against frequency
 * offset on the main chart. The monitor chart shows the counter series that the base class derives
 * from the monitor payload.
 */
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using System.Collections.Generic;
using static LorbeLix.Foundation.Checker;

namespace LorbeLix.Widgets.Charting;

internal class PhaseNoiseChartPopulator : YChartPopulator
{
    public PhaseNoiseChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart,
        PhaseNoiseMeasurement measurement)
        : base(mainChart, monitorChart, measurement)
    {
    }

    public override string MainXAxisTitle => "Frequency offset (Hz)";

    public override string? MainYAxisTitle => "Phase noise (dBc/Hz)";
    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // Each update must carry exactly one data item, and all of its series are drawn as fast
        // lines.
        ShouldBe(data.Count == 1);
        _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries);
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData));
    }
}
