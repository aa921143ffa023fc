/*
 * Builds a relative pack URI to a PNG image named by the measurement key of the value's runtime
 * type. A null value passes a null type to the key lookup.
 */
using System.Globalization;
using System.Windows.Data;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Converters;

public class MeasurementToImageConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return "/TimeTaggerLab;component/Resources/Images/" + MeasurementHelper.GetMeasurementKey(value?.GetType()) + ".png";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
