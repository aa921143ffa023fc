/*
 * Adds the binding parameter to an int or double source value after converting the parameter to
 * that type. For example, value 3 with parameter "2" yields 5.
 */
using System.Globalization;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class AdderConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
               {
                   int i      => i + System.Convert.ToInt32(parameter),
                   double dbl => dbl + System.Convert.ToDouble(parameter),
                   _          => throw Checker.NewWrongPlaceException()
               };
    }
}
