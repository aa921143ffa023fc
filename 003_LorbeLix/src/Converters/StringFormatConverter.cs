/*
 * Formats the value with the composite format string passed as the parameter; for example, "{0}
 * ns" with 5 gives "5 ns".
 */
using System;
using System.Globalization;

namespace LorbeLix.Converters;

public class StringFormatConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Uses the current culture rather than the culture argument, and a null or non-string
        // parameter throws.
        return string.Format((string)parameter, value);
    }
}
