/*
 * Draws oscilloscope traces on the main chart and counter or frequency history on the monitor
 * chart. UpdateMainChart takes the single measurement's data series and passes them to Assign.
 * Assign rebuilds the renderable series only when their count changes, and otherwise just rebinds
 * data. Series are laid out repetition by repetition, with one series per channel in each
 * repetition. Colour is picked by channel position and opacity by repetition, and the main Y axis
 * title follows the OverlayPlots setting through the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts.ChartPopulators;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

internal class ScopeChartPopulator : YyChartPopulator<bool>, IChartPopulator
{
    public ScopeChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, ScopeMeasurement measurement)
        : base(mainChart, monitorChart, measurement) { }

    public override string MainXAxisTitle => "Time (s)";

    protected override string MainYAxisPropertyName => nameof(ScopeMeasurement.ScopeConfiguration.OverlayPlots);

    public override Dictionary<bool, string> MainYAxisTitles { get; } = new()
    {
        [false] = "Signal",
        [true] = "Signal (overlay)",
    };

    public override void SetupCharts()
    {
        base.SetupCharts();
        // The base setup runs first and binds the axis titles; only then is tick generation on the
        // main Y axis replaced.
        _mainChart.YAxis.DrawMinorTicks = false;
        _mainChart.YAxis.TickProvider = new ScopeTickProvider();
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // Only data[0] is drawn, and the check expects the list to hold exactly one item.
        Checker.ShouldBe(data.Count == 1);

        Assign(data[0].DataSeries);
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData));
    }

    private void Assign(IList<IDataSeries> dataSeries)
    {
        // Suspending updates lets all series be replaced and rebound in one redraw instead of one
        // per change.
        using (_mainChart.SuspendUpdates())
        {
            var updatedRenderableSeries = new List<IRenderableSeries>();
            if (dataSeries.Count == 0)
            {
                _mainChart.RenderableSeries = new(updatedRenderableSeries);
            }
            else
            {
                // Series are rebuilt only when none exist or their count differs from the incoming
                // data. When the count matches, the existing colours and opacities are kept and
                // only the data is swapped below.
                if (_mainChart.RenderableSeries == null || _mainChart.RenderableSeries.Count != dataSeries.Count)
                {
                    // create new renderable series
                    int channelsPerTrace = _measurement.MainChannelsAtStart.Count - 1;
                    if (channelsPerTrace <= 0)
                    {
                        // With no traced channels, no layout is possible, so the chart is left
                        // empty and no data is bound.
                        Checker.ShouldNotBeHere();
                        _mainChart.RenderableSeries = new(updatedRenderableSeries);
                        return;
                    }

                    // A partial last repetition rounds up, so 7 series with 3 per trace give 3
                    // repetitions.
                    int traceCount = dataSeries.Count / channelsPerTrace;
                    if (dataSeries.Count % channelsPerTrace != 0)
                    {
                        Checker.ShouldNotBeHere();
                        traceCount++;
                    }

                    var colorIndices = ColorIndices;
                    for (int i = 0; i < dataSeries.Count; i++)
                    {
                        // With 3 channels per trace, series 4 is channel 1 of repetition 1. It
                        // uses the configured colour at position 2 when that entry exists and
                        // isn't null, otherwise LineColors spread over 4 slots.
                        int traceColorIndex = i % channelsPerTrace;
                        int traceRepetition = i / channelsPerTrace;
                        int fallbackTraceColorIndex = ((LineColors.GetColorIndex(traceColorIndex + 1, channelsPerTrace + 1)));
                        int renderableSeriesColorIndex = traceColorIndex + 1 < colorIndices.Count
                            ? (colorIndices[traceColorIndex + 1] ?? fallbackTraceColorIndex)
                            : fallbackTraceColorIndex;

                        var renderableSeries = new FastLineRenderableSeries
                        {
                            Stroke = ChartUtilities.GetColor(renderableSeriesColorIndex),
                        };
                        // The last repetition stays fully opaque, while earlier ones step up by
                        // 1/traceCount. With 3 repetitions the opacities are 1/3, 2/3 and 1.
                        if (traceRepetition + 1 != traceCount)
                        {
                            renderableSeries.Opacity = (traceRepetition + 1.0) / traceCount;
                        }
                        updatedRenderableSeries.Add(renderableSeries);
                    }

                    _mainChart.RenderableSeries = new(updatedRenderableSeries);
                }

                for (int i = 0; i < dataSeries.Count; i++)
                {
                    // Binding by index relies on the series list having the same length as
                    // dataSeries, which the rebuild above ensures.
                    _mainChart.RenderableSeries[i].DataSeries = dataSeries[i];
                }
            }
        }
    }
}
