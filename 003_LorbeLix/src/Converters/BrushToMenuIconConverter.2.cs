/*
 * Turns a brush, a brush resource key or an enum value into a new styled Rectangle that serves as
 * a menu icon. Any other value gives an unfilled rectangle.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class BrushToMenuIconConverter : OneWayValueConverterBase
{
    /// <summary>
    /// This is resolved once, when the type is first used, so the application resources must
    /// already hold this style. FindResource throws if the key is missing.
    /// </summary>
    private static readonly Style _style = (Style)Application.Current.FindResource("RectangleMenuDrawingStyle").NotNull();

    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        Brush? brush = (value switch
                                 {
                                     string s     => Application.Current.TryFindResource(s),
                                     Enum e       => Application.Current.TryFindResource($"{e}{parameter}"),
                                     Brush b      => b,
                                     _ => null
                                 }) as Brush;

        return new System.Windows.Shapes.Rectangle { Fill = brush, Style = _style };
    }
}
