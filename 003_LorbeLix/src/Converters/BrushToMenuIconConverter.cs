using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using JetBrains.Annotations;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class BrushToMenuIconConverter : OneWayValueConverterBase
{
    /// <summary>
    /// Looked up once, when the type is first used, so the "RectangleMenuDrawingStyle" resource
    /// must already exist in the application at that point.
    /// </summary>
    private static readonly Style _style = (Style)Application.Current.FindResource("RectangleMenuDrawingStyle").NotNull();

    public override object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // An enum is turned into a resource key by appending the parameter, so a value Red with
        // parameter "Brush" looks up "RedBrush"; a missing resource or an unknown value gives a
        // Rectangle with a null Fill.
        var brush = (value switch
        {
            string resource    => Application.Current.TryFindResource(resource),
            Enum enumValue     => Application.Current.TryFindResource($"{enumValue}{parameter}"),
            Brush brushValue   => brushValue,
            _                  => null
        }) as Brush;

        return new Rectangle { Fill = brush, Style = _style };
    }
}
