/*
 * Base for populators that drive a main chart and an optional monitor chart. The constructor
 * creates an axis selector tied to the configuration flag ShowFrequencyCounterInSubchart, which
 * supplies the monitor y-axis title. SetupCharts titles the axes, and subclasses supply
 * UpdateMainChart and, when they have a monitor chart, UpdateMonitorChart. GetCounterDataSeries
 * turns the backend monitor tuple into one series per monitor channel, with x-values counting back
 * from zero at the newest sample. Dispose releases the selector.
 */
using Charts.ChartPopulators;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;

using System.Windows;

namespace LorbeLix.Widgets.Charting;

abstract class YChartPopulator : IChartPopulator, IDisposable
{
    public abstract string MainXAxisTitle { get; }
    public abstract string MainYAxisTitle { get; }

    /// <summary>
    /// The key is the value of ShowFrequencyCounterInSubchart: false selects the count-rate title,
    /// true selects the frequency title.
    /// </summary>
    private readonly Dictionary<bool, string> _subYAxisTitles = new()
        { { false, "Count rate (counts/s)" }, { true, "Frequency (Hz)" } };

    protected readonly ChartAxisSelector<bool> _counterYAxis;

    protected readonly SciChartSurface _mainChart;
    protected readonly SciChartSurface _monitorChart;
    protected readonly IMeasurement _measurement;

    /// <summary>
    /// monitorChart may be null; SetupCharts and ClearCharts check for this before touching it.
    /// </summary>
    protected YChartPopulator(SciChartSurface mainChart, SciChartSurface? monitorChart, IMeasurement measurement)
    {
        _mainChart = mainChart;
        _monitorChart = monitorChart;
        _measurement = measurement;

        _counterYAxis = new(nameof(measurement.Configuration.ShowFrequencyCounterInSubchart), measurement.Configuration, _subYAxisTitles);
    }

    public virtual void Dispose()
    {
        _counterYAxis.Dispose();
    }

    public virtual void SetupCharts()
    {
        SetupXAxis(_mainChart, MainXAxisTitle);
        SetupYAxis(_mainChart, MainYAxisTitle);

        if (_monitorChart is not null)
            SetupYAxisTitles(_monitorChart, _counterYAxis);
    }

    public abstract void UpdateMainChart(IReadOnlyList<MeasurementData> data);

    /// <summary>
    /// Limits the base UpdateMonitorChart to a single report per instance instead of one on every
    /// call.
    /// </summary>
    bool _updateMonitorChartWarningLogged;

    public virtual void UpdateMonitorChart(object? monitorData)
    {
        if (!_updateMonitorChartWarningLogged)
        {
            Checker.ShouldNotBeHere();
            _updateMonitorChartWarningLogged = true;
        }
    }

    public virtual void ClearCharts()
    {
        // Assumes the main chart's RenderableSeries collection exists.
        _mainChart.RenderableSeries.Clear();
        _monitorChart?.RenderableSeries.Clear();
    }

    protected IDataSeries[] GetCounterDataSeries(object? monitorBackendData)
    {
        // Only a (CounterData, FrequencyCounterData) tuple is accepted; anything else, including
        // null, is reported and yields an empty array.
        if (monitorBackendData is not (TimeTagger.CounterData counterData,
                                       TimeTagger.FrequencyCounterData frequencyCounterData))
        {
            Checker.ShouldNotBeHere();
            return [];
        }

        // The flag is read on every call, so toggling it switches the monitor series on the next
        // update.
        if (!_measurement.Configuration.ShowFrequencyCounterInSubchart)
            return GetCounterDataSeriesInternal(counterData);
        else
            return GetFrequencyCounterDataSeriesInternal(frequencyCounterData);
    }

    private IDataSeries[] GetCounterDataSeriesInternal(TimeTagger.CounterData counterData)
    {
        var tsArray = counterData.getIndex();
        if (tsArray.Length == 0)
            return [];

        var data = counterData.getDataNormalized();
        var timeArray = new double[tsArray.Length];
        // Scaled by 1e-12, negated and stored in reverse order; for example, an index of [0, 1e12,
        // 2e12] becomes [-2, -1, 0].
        for (var i = 0; i < tsArray.Length; i++)
            timeArray[tsArray.Length - 1 - i] = -tsArray[i] * 1e-12;

        // One series per data row, all sharing the same time array, each named after the monitor
        // channel at the same index.
        var dataSeries = new IDataSeries[data.GetLength(0)];
        for (int i = 0; i < dataSeries.Length; i++)
        {
            dataSeries[i] = new SciChart.Charting.Model.DataSeries.XyDataSeries<double, double>(timeArray, data.GetRow(i))
            {
                SeriesName = _measurement.MonitorChannelsAtStart.GetChannelDescription(i),
            };
        }

        return dataSeries;
    }

    private IDataSeries[] GetFrequencyCounterDataSeriesInternal(TimeTagger.FrequencyCounterData frequencyCounterData)
    {
        var timestamps = frequencyCounterData.getTime();
        if (timestamps.Length == 0)
            return [];

        var measurements = frequencyCounterData.getFrequency();

        var startTime = timestamps[0];
        var timeArray = new double[timestamps.Length];
        // Times are taken relative to the first timestamp before scaling; for example, [5e12,
        // 6e12, 7e12] gives offsets 0, 1 and 2, stored as [-2, -1, 0].
        for (var i = 0; i < timestamps.Length; i++)
            timeArray[timestamps.Length - 1 - i] = (timestamps[i] - startTime) * -1e-12;

        var dataSeries = new IDataSeries[measurements.GetLength(0)];
        for (var i = 0; i < dataSeries.Length; i++)
        {
            dataSeries[i] = new SciChart.Charting.Model.DataSeries.XyDataSeries<double, double>(timeArray, measurements.GetRow(i))
            {
                SeriesName = _measurement.MonitorChannelsAtStart.GetChannelDescription(i),
            };
        }

        return dataSeries;
    }

    protected void SetupXAxis(SciChartSurface chartSurface, string axisTitle)
    {
        // Both axis slots held by the behaviour's default and alternative attached properties get
        // the title, and unset slots are skipped.
        foreach (var axisProperty in new[] { SwitchAxisTypeBehavior.DefaultXAxisProperty,
                                             SwitchAxisTypeBehavior.AlternativeXAxisProperty } )
        {
            var axis = (IAxis?)chartSurface.GetValue(axisProperty);
            if (axis is not null)
                axis.AxisTitle = axisTitle;
        }
    }

    protected void SetupYAxis(SciChartSurface chartSurface, string axisTitle)
    {
        foreach (var axisProperty in new[] { SwitchAxisTypeBehavior.DefaultYAxisProperty,
                                             SwitchAxisTypeBehavior.AlternativeYAxisProperty } )
        {
            var axis = (IAxis?)chartSurface.GetValue(axisProperty);
            if (axis is not null)
                axis.AxisTitle = axisTitle;
        }
    }

    /// <summary>
    /// Binds each y-axis to the given selector as its DataContext and applies the application's
    /// YAxisTitleStyle resource; AxisTitle itself is set to the fixed text "Y-values".
    /// </summary>
    protected void SetupYAxisTitles(SciChartSurface chartSurface, object dataContext)
    {
        foreach (var axisProperty in new[] { SwitchAxisTypeBehavior.DefaultYAxisProperty,
                                             SwitchAxisTypeBehavior.AlternativeYAxisProperty } )
        {
            var axis = (IAxis?)chartSurface.GetValue(axisProperty);
            if (axis is null)
                continue;

            axis.DataContext = dataContext;
            axis.TitleStyle = (Style)Application.Current.Resources["YAxisTitleStyle"]!.NotNull();
            axis.AxisTitle = "Y-values";
        }
    }
}
