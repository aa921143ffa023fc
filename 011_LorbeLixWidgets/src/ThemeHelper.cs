/*
 * Supplies brushes for code that needs theme colours outside XAML resource references. Each public
 * property looks up its key in the application resources on every read, and that lookup includes
 * merged dictionaries, so it follows the dictionary the theme selector swaps in. When the key is
 * missing or not a Brush, it falls back to a fixed brush that is created once and shared, or to a
 * system brush. A brush already handed out does not change on a later theme switch.
 */
using System.Windows;
using System.Windows.Media;

namespace LorbeLix.Widgets;

/// <summary>
/// Simple helper class for theme-depended values that are not directly attached to (and via XAML/StaticResource used with) widgets.
/// </summary>
public static class ThemeHelper
{
    /// <summary>
    /// Application.Current must exist when this is read; the fallback here is the system window
    /// text brush.
    /// </summary>
    public static Brush PrimaryForeground => Application.Current.Resources["ContentForeground"] as Brush
        ?? SystemColors.WindowTextBrush;

    /// <summary>
    /// Falls back to the system grey text brush when no DisabledForeground brush is defined.
    /// </summary>
    public static Brush PrimaryDisabledForeground => Application.Current.Resources["DisabledForeground"] as Brush
        ?? SystemColors.GrayTextBrush;

    /// <summary>
    /// (blue-ish) colored brush used for most accents in our applications.
    /// </summary>
    private static readonly SolidColorBrush _primaryAccentForeground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1ea1d5"));

    /// <summary>
    /// (blue-ish) colored brush used for most accents in our applications.
    /// </summary>
    public static Brush PrimaryAccentForeground => Application.Current.Resources["LighterAccent"] as Brush
        ?? _primaryAccentForeground;

    /// <summary>
    /// blue colored brush used for the "idle"/"non-running"/"non-measuring" status.
    /// </summary>
    private static readonly SolidColorBrush _secondaryAccentForeground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#005c94"));


    /// <summary>
    /// blue colored brush used for the "idle"/"non-running"/"non-measuring" status.
    /// </summary>
    public static Brush SecondaryAccentForeground => Application.Current.Resources["DarkAccent"] as Brush
        ?? _secondaryAccentForeground;

    /// <summary>
    /// colored brush used for attention attracting forms in our applications.
    /// </summary>
    private static readonly SolidColorBrush _attentionAccentForeground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#a41916"));

    /// <summary>
    /// colored brush used for attention attracting forms in our applications.
    /// </summary>
    public static Brush AttentionAccentForeground => Application.Current.Resources["DarkHighlight"] as Brush
        ?? _attentionAccentForeground;

    /// <summary>
    /// (darker-yellow-ish) colored brush used for warnings that should not attract attention.
    /// (red colored accent reserved for warnings and errors)
    /// </summary>
    private static readonly SolidColorBrush _warningForeground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b8860b"));

    /// <summary>
    /// (darker-yellow-ish) colored brush used for warnings that should not attract attention.
    /// (red colored accent reserved for warnings and errors)
    /// </summary>
    public static Brush WarningForeground => Application.Current.Resources["DarkYellowColor"] as Brush
        ?? _warningForeground;
}
