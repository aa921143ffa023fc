/*
 * Adds the binding parameter to an int or double value and always returns a double; for example, 3
 * with parameter "2" gives 5.0, while any other value type throws.
 */
using System;
using System.Globalization;
using System.Windows;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class AdderConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double result = value switch
        {
            int intValue => intValue + System.Convert.ToInt32(parameter),
            double doubleValue => doubleValue + System.Convert.ToDouble(parameter),
            _ => throw Checker.NewWrongPlaceException()
        };
        return result;
    }
}
