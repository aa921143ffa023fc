/*
 * Inverts a bool for one-way bindings, and first checks that the target property can take a bool.
 */
using System;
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
        // A null or non-bool value makes this unboxing cast throw.
        return !(bool)value;
    }
}
