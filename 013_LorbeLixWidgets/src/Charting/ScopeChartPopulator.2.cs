/*
 * Fills a scope measurement's main chart with one line series per channel and period, with earlier
 * periods drawn more transparent. The monitor chart gets the counter or frequency series built by
 * the base class. The main y-axis title switches between the plain and overlay wording, keyed by
 * the boolean configuration property named in MainYAxisPropertyName. UpdateMainChart expects
 * exactly one MeasurementData and passes its series to Assign, which rebuilds the renderable
 * series only when their count changes.
 */
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

using SciChart.Charting;
using SciChart.Charting.Visuals;

namespace LorbeLix.Widgets.Charting;

internal class ScopeChartPopulator : YyChartPopulator<bool>, IChartPopulator
{
    public override string MainXAxisTitle => "Time (s)";

    /// <summary>
    /// The key is the current value of the configuration property named below.
    /// </summary>
    public override Dictionary<bool, string> MainYAxisTitles { get; } =
        new()
        {
            [false] = "Signal",
            [true] = "Signal (overlay)",
        };

    /// <summary>
    /// Names the configuration property that the base class's axis selector watches for the main
    /// y-axis title.
    /// </summary>
    protected override string MainYAxisPropertyName => "OverlayPlots";

    public ScopeChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, ScopeMeasurement measurement) : base(mainChart, monitorChart, measurement)
    { }

    public override void SetupCharts()
    {
        base.SetupCharts();

        _mainChart.YAxis.DrawMinorTicks = false;
        _mainChart.YAxis.TickProvider = new ScopeTickProvider();
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // The check flags any other count, but the method still reads data[0].
        Checker.ShouldBe(data.Count == 1);

        Assign(data[0].DataSeries);
    }

    public override void UpdateMonitorChart(object? monitorData) =>
        ChartUtilities.Assign<SciChart.Charting.Visuals.RenderableSeries.FastLineRenderableSeries>(_monitorChart, GetCounterDataSeries(monitorData), 32);

    private void Assign(IList<SciChart.Charting.Model.DataSeries.IDataSeries> dataSeries)
    {
        // Updates are suspended for the whole block so that replacing and rebinding series
        // produces a single redraw.
        using (_mainChart.SuspendUpdates())
        {
            var renderableSeries = new List<SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries>();
            if (dataSeries.Count == 0)
            {
                // no data -> clear
                _mainChart.RenderableSeries = new(renderableSeries);
                return;
            }

            // Series are rebuilt only on a first fill or a count change, because colour and
            // opacity depend only on the index; otherwise the loop at the end just rebinds the
            // data.
            if (_mainChart.RenderableSeries == null || _mainChart.RenderableSeries.Count != dataSeries.Count)
            {
                // data series count changed -> regenerate renderable series
                var mainChannelCount = _measurement.MainChannelsAtStart.Count - 1;
                if (mainChannelCount <= 0)
                {
                    Checker.ShouldNotBeHere();
                    _mainChart.RenderableSeries = new(renderableSeries);
                    return;
                }

                // The index is laid out channel-first within each period: i maps to channel i % n
                // and period i / n.
                var periodCount = dataSeries.Count / mainChannelCount;
                // A partial final period still counts; for example, 7 series with 3 channels give
                // 2 full periods, and this raises the count to 3.
                if (dataSeries.Count % mainChannelCount != 0)
                {
                    Checker.ShouldNotBeHere();
                    ++periodCount;
                }

                for (int i = 0; i < dataSeries.Count; ++i)
                {
                    var channel = i % mainChannelCount;
                    var period = i / mainChannelCount;

                    var series = new SciChart.Charting.Visuals.RenderableSeries.FastLineRenderableSeries
                    {
                        Stroke = ChartUtilities.GetColor(channel),
                    };
                    // The newest period stays fully opaque, and earlier ones get
                    // (period+1)/periodCount; with 3 periods the opacities are 1/3, 2/3 and 1.
                    if (period + 1 != periodCount)
                        series.Opacity = (double)(period + 1) / periodCount;
                    renderableSeries.Add(series);
                }

                _mainChart.RenderableSeries = new(renderableSeries);
            }

            // now that we know the number is correct, simply update existing data series
            for (int i = 0; i < dataSeries.Count; ++i)
                _mainChart.RenderableSeries[i].DataSeries = dataSeries[i];
        }
    }
}
