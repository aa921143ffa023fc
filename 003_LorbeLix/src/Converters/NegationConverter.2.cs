/*
 * Inverts a bool for one-way bindings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

[ValueConversion(typeof(bool), typeof(bool))]
public class NegationConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        Checker.MustBe(targetType.IsAssignableFrom(typeof(bool)));
        // Unboxing throws NullReferenceException for null and InvalidCastException for any
        // non-bool value.
        return !(bool)value;
    }
}
