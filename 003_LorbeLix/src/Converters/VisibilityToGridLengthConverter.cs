/*
 * Maps Visibility.Collapsed to a one-pixel GridLength and every other value, including
 * non-Visibility input, to one star.
 */
using System;
using System.Globalization;
using System.Windows;

namespace LorbeLix.Converters;

public class VisibilityToGridLengthConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => value is Visibility visibility && visibility == Visibility.Collapsed
            ? new GridLength(1, GridUnitType.Pixel)
            : new GridLength(1, GridUnitType.Star);
}
