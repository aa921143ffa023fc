/*
 * Holds the main chart, an optional monitor chart and the measurement, sets axis titles, and turns
 * monitor data into line series. The monitor Y axis title comes from a ChartAxisSelector tied to
 * ShowFrequencyCounterInSubchart, and Dispose releases that selector. Subclasses supply the main
 * titles and UpdateMainChart. Monitor data flows through GetCounterDataSeries, which uses the same
 * setting to choose count rates or frequencies and turns the time values into negative, ascending
 * seconds.
 */
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using Charts;
using Charts.ChartPopulators;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Widgets.Charting;

internal abstract class YChartPopulator : IChartPopulator
{
    /// <summary>
    /// Monitor Y axis titles keyed by ShowFrequencyCounterInSubchart: false shows count rates, true
    /// shows frequencies.
    /// </summary>
    private readonly Dictionary<bool, string> _subYAxisTitles = new()
    {
        { false, "Count rate (counts/s)" },
        { true, "Frequency (Hz)" },
    };

    protected readonly ChartAxisSelector<bool> _counterYAxis;
    protected readonly SciChartSurface _mainChart;
    protected readonly SciChartSurface _monitorChart;
    protected readonly IMeasurement _measurement;

    /// <summary>
    /// Makes the check in UpdateMonitorChart fire only once per populator instead of on every
    /// update.
    /// </summary>
    private bool _updateMonitorChartWarningLogged;

    protected YChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, IMeasurement measurement)
    {
        _mainChart = mainChart;
        _monitorChart = monitorChart;
        _measurement = measurement;
        _counterYAxis = new(nameof(Configuration.ShowFrequencyCounterInSubchart), measurement.Configuration, _subYAxisTitles);
    }

    public abstract string MainXAxisTitle { get; }

    public abstract string MainYAxisTitle { get; }

    public virtual void Dispose()
    {
        _counterYAxis.Dispose();
    }

    public virtual void SetupCharts()
    {
        SetupXAxis(_mainChart, MainXAxisTitle);
        SetupYAxis(_mainChart, MainYAxisTitle);
        // The monitor chart is optional; without one, only the main chart's axes are set.
        if (_monitorChart == null)
        {
            return;
        }

        // Binds the monitor Y axes to the selector as their DataContext, so the title follows the
        // setting.
        SetupYAxisTitles(_monitorChart, _counterYAxis);
    }

    public abstract void UpdateMainChart(IReadOnlyList<MeasurementData> data);

    protected IReadOnlyList<int?> ColorIndices
        => _measurement.Configuration.ChannelGroups.Items.SelectMany(group => group.ColorIndices).ToList();

    protected List<ChartUtilities.ChartDataSeries> GetLinesAndFittedCurves(IReadOnlyList<MeasurementData> data)
    {
        var colorIndices = ColorIndices;

        int? getColorIndex(int index)
        {
            // Returns the configured index for a position, or null when the position is past the
            // list end or the entry is null or negative, so callers can fall back.
            return index < colorIndices.Count ? colorIndices[index] >= 0 ? colorIndices[index] : null : null;
        }

        // Lines are numbered across all measurement items, so the nth line takes colour position
        // n; two items with 2 lines each use positions 0 to 3.
        var result = data.SelectMany(d => d.DataSeries.Select(line => (line, d.GroupId))).Select((line, index) => new ChartUtilities.ChartDataSeries(line.line, ChartUtilities.SeriesRole.Normal, line.GroupId, getColorIndex(index))).ToList();
        int lineCount = result.Count;
        // Fits are appended after all lines. Here the index counts measurement items rather than
        // lines, so item k's fit uses colour position k, else LineColors over lineCount. A fit
        // without a curve becomes an empty series.
        result.AddRange(data
            .Select((d, index) => (d.Fit, d.GroupId, index))
            .Where(fit => fit.Fit != null)
            .Select(fit => new ChartUtilities.ChartDataSeries(fit.Fit.Curve ?? new XyDataSeries<double, double>(), ChartUtilities.SeriesRole.Fitted, fit.GroupId, getColorIndex(fit.index) ?? LineColors.GetColorIndex(fit.index, lineCount))));
        return result;
    }

    public virtual void UpdateMonitorChart(object monitorData)
    {
        if (!_updateMonitorChartWarningLogged)
        {
            // Populators that draw a monitor chart override this method; reaching the base version
            // is flagged.
            Checker.ShouldNotBeHere();
            _updateMonitorChartWarningLogged = true;
        }
    }

    public virtual void ClearCharts()
    {
        _mainChart.RenderableSeries.Clear();
        // The monitor chart is optional, while the main chart's series collection is expected to
        // exist.
        _monitorChart?.RenderableSeries.Clear();
    }

    protected IDataSeries[] GetCounterDataSeries(object monitorBackendData)
    {
        // Monitor data must deconstruct into a CounterData and a FrequencyCounterData; anything
        // else is flagged and produces no series.
        if (monitorBackendData is not (CounterData counterData, FrequencyCounterData frequencyCounterData))
        {
            Checker.ShouldNotBeHere();
            return [];
        }
        // Both kinds of data always arrive together, and the same setting that picks the axis
        // title decides which one is drawn.
        if (!_measurement.Configuration.ShowFrequencyCounterInSubchart)
        {
            return GetCounterDataSeriesInternal(counterData);
        }
        return GetFrequencyCounterDataSeriesInternal(frequencyCounterData);
    }

    private IDataSeries[] GetCounterDataSeriesInternal(CounterData counterData)
    {
        var index = counterData.getIndex();
        if (index.Length == 0)
        {
            return [];
        }

        var data = counterData.getDataNormalized();
        var time = new double[index.Length];
        for (int i = 0; i < index.Length; i++)
        {
            // Values are scaled by -1e-12 and stored in reverse order, so an index of [1e12, 2e12]
            // becomes times [-2, -1] in ascending order.
            time[index.Length - 1 - i] = index[i] * -1e-12;
        }

        // One series per row of the normalized data, all sharing the time array, and each named
        // after monitor channel i.
        var result = new IDataSeries[data.GetLength(0)];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = new XyDataSeries<double, double>(time, data.GetRow(i)) { SeriesName = _measurement.MonitorChannelsAtStart.GetChannelDescription(i) };
        }
        return result;
    }

    private IDataSeries[] GetFrequencyCounterDataSeriesInternal(FrequencyCounterData frequencyCounterData)
    {
        var time = frequencyCounterData.getTime();
        if (time.Length == 0)
        {
            return [];
        }

        var frequency = frequencyCounterData.getFrequency();
        long t0 = time[0];
        var data = new double[time.Length];
        for (int i = 0; i < time.Length; i++)
        {
            // Times are measured from the first sample before scaling and reversing. For example,
            // [t0, t0+1e12] becomes [-1, 0], which puts the first sample last at zero.
            data[time.Length - 1 - i] = (time[i] - t0) * -1e-12;
        }

        var result = new IDataSeries[frequency.GetLength(0)];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = new XyDataSeries<double, double>(data, frequency.GetRow(i)) { SeriesName = _measurement.MonitorChannelsAtStart.GetChannelDescription(i) };
        }
        return result;
    }

    protected void SetupXAxis(SciChartSurface chartSurface, string axisTitle)
    {
        // Both the default and the alternative axis held by SwitchAxisTypeBehavior get the title,
        // so it stays the same after switching; unset axes are skipped.
        foreach (var property in new System.Windows.DependencyProperty[] { SwitchAxisTypeBehavior.DefaultXAxisProperty, SwitchAxisTypeBehavior.AlternativeXAxisProperty })
        {
            if (chartSurface.GetValue(property) is IAxis axis)
            {
                axis.AxisTitle = axisTitle;
            }
        }
    }

    protected void SetupYAxis(SciChartSurface chartSurface, string axisTitle)
    {
        foreach (var property in new System.Windows.DependencyProperty[] { SwitchAxisTypeBehavior.DefaultYAxisProperty, SwitchAxisTypeBehavior.AlternativeYAxisProperty })
        {
            if (chartSurface.GetValue(property) is IAxis axis)
            {
                axis.AxisTitle = axisTitle;
            }
        }
    }

    protected void SetupYAxisTitles(SciChartSurface chartSurface, object dataContext)
    {
        foreach (var property in new System.Windows.DependencyProperty[] { SwitchAxisTypeBehavior.DefaultYAxisProperty, SwitchAxisTypeBehavior.AlternativeYAxisProperty })
        {
            if (chartSurface.GetValue(property) is IAxis axis)
            {
                // The title text comes through the axis's DataContext and the YAxisTitleStyle
                // resource, which must exist in the application resources.
                axis.DataContext = dataContext;
                axis.TitleStyle = (System.Windows.Style)System.Windows.Application.Current.Resources["YAxisTitleStyle"].NotNull();
                axis.AxisTitle = "Y-values";
            }
        }
    }
}
