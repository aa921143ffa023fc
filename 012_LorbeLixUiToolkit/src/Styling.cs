/*
 * Keys and sizes that windows read through the xmlns http://schemas.elrivik.com/wpf/2026. The
 * style under DialogWindowKey is defined in the application resources (Main/App.xaml).
 */
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.elrivik.com/wpf/2026", "LorbeLix.UiToolkit")]

namespace LorbeLix.UiToolkit;

public static class Styling
{
    /// <summary>
    /// Resource key of the style that dialog windows use.
    /// </summary>
    public static ComponentResourceKey DialogWindowKey { get; } = new(typeof(Styling), nameof(DialogWindowKey));

    /// <summary>
    /// A window never grows taller than the work area of the primary screen.
    /// </summary>
    public static double MaxWindowHeight => SystemParameters.WorkArea.Height;
}
