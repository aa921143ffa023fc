/*
 * Base class for converters that only ever convert from source to target. Derived classes supply
 * Convert.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LorbeLix.Converters;

public abstract class OneWayValueConverterBase : IValueConverter
{
    public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

    /// <summary>
    /// Any binding that pushes a value back through a derived converter throws here, so such
    /// bindings must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
