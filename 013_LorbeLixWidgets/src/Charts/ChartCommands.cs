/*
 * Declares two routed commands that a chart control raises so that a handler higher up the element
 * tree can zoom the chart to its extent or to its limits.
 */
using System.Windows.Input;

namespace Charts;

public static class ChartCommands
{
    public static RoutedCommand ZoomToExtentCommand { get; } = new RoutedCommand(nameof(ZoomToExtentCommand), typeof(ChartCommands));
    public static RoutedCommand ZoomToLimitsCommand { get; } = new RoutedCommand(nameof(ZoomToLimitsCommand), typeof(ChartCommands));
}
