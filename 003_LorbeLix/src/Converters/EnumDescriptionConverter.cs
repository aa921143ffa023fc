/*
 * Shows an enum as its description; any other value is shown as its string form, and null becomes
 * an empty string through interpolation.
 */
using System;
using System.Globalization;
using JetBrains.Annotations;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class EnumDescriptionConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Enum enumValue
            ? enumValue.GetDescription()
            : $"{value}";
    }
}
