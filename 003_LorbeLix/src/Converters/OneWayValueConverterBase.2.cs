/*
 * Base for converters used only in one-way bindings. Subclasses supply Convert, and ConvertBack is
 * not virtual and always throws NotImplementedException.
 */
using System.Globalization;
using System.Windows.Data;

namespace LorbeLix.Converters;

public abstract class OneWayValueConverterBase : IValueConverter
{
    public abstract object Convert(object value, Type targetType, object? parameter, CultureInfo culture);

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
