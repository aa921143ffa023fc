/*
 * Declares enums for theme choice and for horizontal and vertical collapse directions; each Theme
 * member carries a Description text that differs from its member name.
 */
using System.Windows;

namespace LorbeLix.Widgets;

public enum Theme
{
    [System.ComponentModel.Description("Night")] MaterialDark,

    [System.ComponentModel.Description("Light")] FluentLight,

    [System.ComponentModel.Description("Dark")] FluentDark,

    [System.ComponentModel.Description("Bright")] MaterialLight,
}

public enum HorizontalCollapseDirection
{
    None,
    Left,
    Right,
    Center,
}

public enum VerticalCollapseDirection
{
    None,
    Up,
    Down,
    Center,
}
