/*
 * Formats the value into the string parameter. For example, "{0:F1} ns" with 2.34 gives "2.3 ns",
 * using the current culture rather than the culture argument.
 */
using System.Globalization;

namespace LorbeLix.Converters;

public class StringFormatConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return string.Format((string)parameter, value);
    }
}
