/*
 * Extends the base so the main chart's y-axis title also comes from an axis selector, keyed by a
 * T-valued configuration property whose name the subclass supplies. MainYAxisTitle is empty
 * because SetupCharts here never reads it, and it titles both charts without calling the base
 * setup.
 */
using Charts.ChartPopulators;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;

using System.Windows;

namespace LorbeLix.Widgets.Charting;

abstract class YyChartPopulator<T> : YChartPopulator where T : struct, IComparable
{
    public override string MainYAxisTitle => "";

    public abstract Dictionary<T, string> MainYAxisTitles { get; }

    protected abstract string MainYAxisPropertyName { get; }
    protected readonly ChartAxisSelector<T> _mainYAxis;

    protected YyChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, IMeasurement measurement) : base(mainChart, monitorChart, measurement)
    {
        // These abstract members run before the subclass constructor body, so they must return
        // values that do not depend on it.
        _mainYAxis = new(MainYAxisPropertyName, measurement.Configuration, MainYAxisTitles);
    }

    public override void Dispose()
    {
        // The null-conditional guards a failure in the constructor before the selector was
        // assigned.
        _mainYAxis?.Dispose();
        base.Dispose();
    }

    public override void SetupCharts()
    {
        SetupXAxis(_mainChart, MainXAxisTitle);
        SetupYAxisTitles(_mainChart, _mainYAxis);

        if (_monitorChart is not null)
            SetupYAxisTitles(_monitorChart, _counterYAxis);
    }
}
