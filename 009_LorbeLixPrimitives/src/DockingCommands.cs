/*
 * Declares the routed UI commands that arrange docked plot windows, reset layouts and open the
 * device overview, quick measurement, side panel, log viewer and dashboard. All are created once
 * in the static constructor. Some property names differ from the command names given to WPF, so a
 * lookup by command name must use the string passed here.
 */
using System.Windows.Input;

namespace LorbeLix.Primitives;

#nullable disable annotations

public static class DockingCommands {
    public static RoutedUICommand TileWindows { get; }

    public static RoutedUICommand TabWindows { get; }

    public static RoutedUICommand SetDefaultLayout { get; }

    public static RoutedUICommand SetProcessorLayout { get; }

    public static RoutedUICommand OpenDeviceOverview { get; }

    public static RoutedUICommand OpenQuickMeasurementWindow { get; }

    public static RoutedUICommand OpenSidePanel { get; }

    public static RoutedUICommand OpenLogViewer { get; }

    public static RoutedUICommand OpenDashboard { get; }

    static DockingCommands() {
        TileWindows = new RoutedUICommand(
            "Undock all plots", nameof(TileWindows), typeof(DockingCommands)
        );
        TabWindows = new RoutedUICommand(
            "Dock all plots", nameof(TabWindows), typeof(DockingCommands)
        );
        // Named 'ResetLayout' for WPF, and SetProcessorLayout below is named
        // 'ResetProcessorLayout'.
        SetDefaultLayout = new RoutedUICommand(
            "Default layout", "ResetLayout", typeof(DockingCommands)
        );
        SetProcessorLayout = new RoutedUICommand(
            "Processor layout", "ResetProcessorLayout", typeof(DockingCommands)
        );
        // Ctrl+H is attached to the command itself, so the shortcut travels wherever the command
        // is bound.
        OpenDeviceOverview = new RoutedUICommand(
            "Device overview", "DeviceOverview", typeof(DockingCommands),
            [new KeyGesture(Key.H, ModifierKeys.Control)]
        );
        // Ctrl+N opens the quick measurement window through the same command-level gesture
        // mechanism.
        OpenQuickMeasurementWindow = new RoutedUICommand(
            "Quick new measurement", "QuickNewMeasurement", typeof(DockingCommands),
            [new KeyGesture(Key.N, ModifierKeys.Control)]
        );
        OpenSidePanel = new RoutedUICommand(
            "Dock Measurement panel", "SidePanel", typeof(DockingCommands)
        );
        OpenLogViewer = new RoutedUICommand(
            "Show Log viewer", "LogViewer", typeof(DockingCommands)
        );
        OpenDashboard = new RoutedUICommand(
            "Show Dashboard", "Dashboard", typeof(DockingCommands)
        );
    }
}
