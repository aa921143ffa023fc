/*
 * Lists the UI themes, each with a Description label that differs from its member name.
 */
using System.ComponentModel;

namespace LorbeLix.Widgets;

/// <summary>
/// Represents the available themes for the UI.
/// </summary>
public enum Theme
{
    [Description("Night")]
    MaterialDark,
    [Description("Light")]
    FluentLight,
    [Description("Dark")]
    FluentDark,
    [Description("Bright")]
    MaterialLight,
}
