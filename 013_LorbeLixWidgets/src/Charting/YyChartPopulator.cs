/*
 * Makes the main chart's Y axis title follow a configuration setting of type T. Subclasses name
 * the property and map its values to titles, and a second selector supplies the matching title.
 * SetupCharts binds both Y axes to their selectors instead of setting fixed text, and Dispose
 * releases both selectors.
 */
using System;
using System.Collections.Generic;
using Charts.ChartPopulators;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

internal abstract class YyChartPopulator<T> : YChartPopulator
    where T : struct, IComparable
{
    protected readonly ChartAxisSelector<T> _mainYAxis;

    protected YyChartPopulator(SciChart.Charting.Visuals.SciChartSurface mainChart, SciChart.Charting.Visuals.SciChartSurface monitorChart, IMeasurement measurement)
        : base(mainChart, monitorChart, measurement)
    {
        // These abstract members are read before the subclass constructor body runs, so their
        // values may come only from property initializers or constants.
        _mainYAxis = new(MainYAxisPropertyName, measurement.Configuration, MainYAxisTitles);
    }

    public override string MainYAxisTitle { get; } = "";

    public abstract Dictionary<T, string> MainYAxisTitles { get; }

    protected abstract string MainYAxisPropertyName { get; }

    public override void Dispose()
    {
        _mainYAxis?.Dispose();
        base.Dispose();
    }

    public override void SetupCharts()
    {
        SetupXAxis(_mainChart, MainXAxisTitle);
        SetupYAxisTitles(_mainChart, _mainYAxis);
        if (_monitorChart == null)
        {
            return;
        }

        SetupYAxisTitles(_monitorChart, _counterYAxis);
    }
}
