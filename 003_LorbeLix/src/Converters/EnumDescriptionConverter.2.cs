/*
 * Shows an enum's description text. Any other value is formatted by string interpolation, so null
 * becomes an empty string.
 */
using System.Globalization;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class EnumDescriptionConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Enum enumValue ? enumValue.GetDescription() : $"{value}";
    }
}
