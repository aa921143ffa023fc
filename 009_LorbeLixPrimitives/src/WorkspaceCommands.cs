/*
 * Declares the one routed UI command for saving the workspace, created once when the type
 * initializes.
 */
using System.Windows.Input;

namespace LorbeLix.Primitives;

#nullable disable annotations

public static class WorkspaceCommands {
    public static RoutedUICommand SaveWorkspace { get; } = new(
        "Save workspace", nameof(SaveWorkspace), typeof(WorkspaceCommands)
    );
}
