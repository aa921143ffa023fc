/*
 * Shows an element when the bound bool is true; the parameter True inverts this, so the element
 * shows when the bool is false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LorbeLix.Converters;

[ValueConversion(typeof(bool), typeof(Visibility))]
public class BoolToVisibilityConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var inverse = bool.TryParse(parameter?.ToString(), out var parsed) && parsed;
        return value is true != inverse
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
