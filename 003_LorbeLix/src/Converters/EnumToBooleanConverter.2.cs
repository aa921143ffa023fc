/*
 * Maps an enum to radio-style booleans, and a checked control writes the parameter back to the
 * source.
 */
using System.Globalization;
using System.Windows.Data;

namespace LorbeLix.Converters;

public sealed class EnumToBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A boxed enum never equals a string, so the parameter must be the enum value itself
        // rather than its name.
        return Equals(value, parameter);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return (value is true) ? parameter : Binding.DoNothing;
    }
}
