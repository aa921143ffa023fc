/*
 * Drives radio-button style bindings: a control is checked when the bound value equals the
 * parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LorbeLix.Converters;

public sealed class EnumToBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Uses object equality, so the parameter must be the enum value itself; a plain string
        // such as "Foo" never matches.
        return Equals(value, parameter);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unchecking returns DoNothing, which leaves the source as it is, so only the newly
        // checked control writes its parameter back.
        return value is true ? parameter : Binding.DoNothing;
    }
}
