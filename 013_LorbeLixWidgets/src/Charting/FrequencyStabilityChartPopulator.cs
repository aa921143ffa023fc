/*
 * Draws frequency stability results. The main chart gets one line series per update, plotted
 * against tau. The monitor chart gets two live traces, frequency error and phase error, each on
 * its own Y axis with a range that is symmetric about zero. SetupCharts must run first, because
 * UpdateMonitorChart relies on Y axes 1 and 2 being visible and coloured. Monitor data arrives as
 * a TimeTagger.FrequencyStabilityData object and becomes two XY series that share the trace index
 * as X.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using Charts;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

internal class FrequencyStabilityChartPopulator : YyChartPopulator<FrequencyStabilityDomain>
{
    public override Dictionary<FrequencyStabilityDomain, string> MainYAxisTitles { get; } =
        new()
        {
            [FrequencyStabilityDomain.Allan] = "Allan domain",
            [FrequencyStabilityDomain.Time] = "Time domain (s)",
        };

    public override string MainXAxisTitle => "tau (s)";

    protected override string MainYAxisPropertyName => "Domain";

    private readonly FrequencyStabilityMeasurement _frequencyMeasurement;

    /// <summary>
    /// The same two colours stroke the monitor lines and tint the tick labels of their axes, so
    /// each trace can be read against its own axis.
    /// </summary>
    private readonly Color _phaseErrorColor = ChartUtilities.GetColor(4);
    private readonly Color _freqErrorColor = ChartUtilities.GetColor(5);

    public FrequencyStabilityChartPopulator(
        SciChartSurface mainChart,
        SciChartSurface monitorChart,
        FrequencyStabilityMeasurement measurement
    )
        : base(mainChart, monitorChart, measurement)
    {
        _frequencyMeasurement = measurement;
    }

    public override void SetupCharts()
    {
        SetupXAxis(_mainChart, MainXAxisTitle);
        SetupYAxisTitles(_mainChart, _mainYAxis);
        ((IAxis)_monitorChart.GetValue(SwitchAxisTypeBehavior.DefaultYAxisProperty)).Visibility = Visibility.Collapsed;
        _monitorChart.YAxes[1].Visibility = Visibility.Visible;
        _monitorChart.YAxes[1].TickTextBrush = new SolidColorBrush(_freqErrorColor);
        _monitorChart.YAxes[2].Visibility = Visibility.Visible;
        _monitorChart.YAxes[2].TickTextBrush = new SolidColorBrush(_phaseErrorColor);
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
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
        if (_monitorChart.ActualHeight <= 75)
            return; // Skip update for tiny chart

        var (freqDataSeries, phaseDataSeries) = GetFrequencyCounterDataSeries(monitorData);

        // The two line series are built once and then reused. Any other count, including an empty
        // chart at start, replaces them with series that have no data, which makes needsZoom true
        // below.
        if (_monitorChart.RenderableSeries.Count != 2)
            _monitorChart.RenderableSeries = new ObservableCollection<IRenderableSeries>(
                [
                    new FastLineRenderableSeries
                    {
                        YAxisId = "One",
                        Stroke = _freqErrorColor,
                    },
                    new FastLineRenderableSeries
                    {
                        YAxisId = "Two",
                        Stroke = _phaseErrorColor,
                    },
                ]
            );

        using (_monitorChart.SuspendUpdates())
        {
            // Auto-zoom X axis only if recreating series (new trace)
            var needsZoom = _monitorChart.RenderableSeries[0].DataSeries == null
                            || _monitorChart.RenderableSeries[0].DataSeries.XValues.Count != freqDataSeries.XValues.Count;
            // needsZoom is read before this swap. A change in point count, such as 100 to 120,
            // re-fits X, while a refresh of the same length keeps the user's X zoom.
            _monitorChart.RenderableSeries[0].DataSeries = freqDataSeries;
            _monitorChart.RenderableSeries[1].DataSeries = phaseDataSeries;
            if (needsZoom)
                _monitorChart.ZoomExtentsX();

            // Symmetric Y1 axis with series title
            _monitorChart.YAxes[1].AxisTitle = freqDataSeries.SeriesName;
            _monitorChart.YAxes[1].AutoRange = AutoRange.Never;
            var range = freqDataSeries.YRange;
            // Takes the larger magnitude of the two ends; for example, a YRange of -3 to 5 gives
            // 5, so the axis spans -5 to 5.
            var absMax1 = Math.Max(Math.Abs((double)range.Min), Math.Abs((double)range.Max));

            // Symmetric Y2 axis
            _monitorChart.YAxes[2].AutoRange = AutoRange.Never;
            range = phaseDataSeries.YRange;
            var absMax2 = Math.Max(Math.Abs((double)range.Min), Math.Abs((double)range.Max));

            // Force visible range refresh if not zoomed
            if (_monitorChart.ZoomState == ZoomStates.AtExtents)
            {
                // The limits are pushed only at extents, so once the user zooms or pans, the
                // computed values are dropped.
                _monitorChart.YAxes[1].VisibleRange = new DoubleRange(-absMax1, absMax1);
                _monitorChart.YAxes[2].VisibleRange = new DoubleRange(-absMax2, absMax2);
            }
        }
    }

    private (XyDataSeries<double, double>,
        XyDataSeries<double, double>) GetFrequencyCounterDataSeries(object dataObject)
    {
        // Any other object yields two empty series, so the monitor draws nothing.
        if (dataObject is not ElriVik.TimeTagger.FrequencyStabilityData frequencyStabilityData)
        {
            Checker.ShouldNotBeHere();
            return (new XyDataSeries<double, double>(), new XyDataSeries<double, double>());
        }

        var traceIndex = frequencyStabilityData.getTraceIndex();
        if (traceIndex.Length == 0)
            return (new XyDataSeries<double, double>(), new XyDataSeries<double, double>());

        double[] fracFrequency;
        string freqSeriesName;
        // Any setting other than FracFrequency plots absolute frequency for the nominal value,
        // shown as deviation from its own mean.
        if (_frequencyMeasurement.Configuration.FrequencyTrace == FrequencyTrace.Relative)
        {
            fracFrequency = frequencyStabilityData.getTraceFrequency();
            freqSeriesName = "Freq. error (pp1)";
        }
        else
        {
            fracFrequency = frequencyStabilityData.getTraceFrequencyAbsolute(_frequencyMeasurement.Configuration.NominalFrequency);
            var avg = 0.0;
            if (fracFrequency.Length > 0)
            {
                // Centres the trace on zero for the symmetric axis. For example, 10.2 and 9.8
                // average to 10 and plot as 0.2 and -0.2, and the 10 moves into the title. The
                // length check matters because Average throws on an empty sequence.
                avg = fracFrequency.Average();
                fracFrequency = fracFrequency.Select(x => x - avg).ToArray();
            }
            var formattedAvg = avg.ToMetricString("F10");
            freqSeriesName = $"Freq. offset {formattedAvg} (Hz)";
        }

        // Only the frequency series name reaches an axis title, in UpdateMonitorChart.
        var seriesFreq = new XyDataSeries<double, double>(traceIndex, fracFrequency) { SeriesName = freqSeriesName };
        var seriesPhase = new XyDataSeries<double, double>(traceIndex, frequencyStabilityData.getTracePhase()) { SeriesName = "Phase error" };

        return (seriesFreq, seriesPhase);
    }
}
