/*
 * Shows an element only when the bound value equals the parameter. The comparison uses object
 * equality, so a string parameter never matches a boxed enum or number.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorbeLix.Converters;

[ValueConversion(typeof(object), typeof(Visibility))]
public class EqualsToVisibilityConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Equals(value, parameter)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
