/*
 * Plots signal offsets over time on the main chart only. A null monitor chart is passed to the
 * base, and no monitor update is overridden here.
 */
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

internal class PulsePerSecondMonitorPopulator : YChartPopulator
{
    public override string MainXAxisTitle => "Time (s)";
    public override string MainYAxisTitle => "Signal offsets (s)";

    public PulsePerSecondMonitorPopulator(
        SciChartSurface mainChart,
        IMeasurement measurement
    )
        : base(mainChart, null, measurement)
    {
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // Only the first data item is drawn, and a single item is expected.
        Checker.ShouldBe(data.Count == 1);
        ChartUtilities.Assign<FastLineRenderableSeries>(
            _mainChart,
            data[0].DataSeries,
            32,
            ColorIndices
        );
    }
}
