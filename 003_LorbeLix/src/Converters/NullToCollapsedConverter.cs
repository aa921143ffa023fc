/*
 * Collapses an element when the bound value is null and shows it otherwise;
 * DependencyProperty.UnsetValue is not null, so it counts as visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorbeLix.Converters;

[ValueConversion(typeof(object), typeof(Visibility))]
public class NullToCollapsedConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value == null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}
