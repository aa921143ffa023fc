/*
 * Written for this build from its callers (YChartPopulator, FrequencyStabilityChartPopulator): the
 * default and the alternative X and Y axes of a chart surface, held as attached properties so that
 * both axes get their titles before the axis type is switched. ChartsView sets them on its two charts.
 */
using System.Windows;
using SciChart.Charting.Visuals.Axes;

namespace LorbeLix.Widgets.Charting;

public static class SwitchAxisTypeBehavior
{
    public static readonly DependencyProperty DefaultXAxisProperty = DependencyProperty.RegisterAttached(
        "DefaultXAxis", typeof(IAxis), typeof(SwitchAxisTypeBehavior));

    public static readonly DependencyProperty AlternativeXAxisProperty = DependencyProperty.RegisterAttached(
        "AlternativeXAxis", typeof(IAxis), typeof(SwitchAxisTypeBehavior));

    public static readonly DependencyProperty DefaultYAxisProperty = DependencyProperty.RegisterAttached(
        "DefaultYAxis", typeof(IAxis), typeof(SwitchAxisTypeBehavior));

    public static readonly DependencyProperty AlternativeYAxisProperty = DependencyProperty.RegisterAttached(
        "AlternativeYAxis", typeof(IAxis), typeof(SwitchAxisTypeBehavior));
}
