/*
 * Builds an image resource path inside the TimeTaggerLab assembly from the key that
 * MeasurementHelper gives for the measurement's type.
 */
using System;
using System.Windows.Data;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Converters;

public class MeasurementToImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        string type = MeasurementHelper.GetMeasurementKey(value?.GetType());
        // A key "K" yields "/LorbeLix;component/Resources/Images/K.png", so a file must exist
        // under that name.
        return "/LorbeLix;component/Resources/Images/" + type + ".png";
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
