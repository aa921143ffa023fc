/*
 * Turns a bound colour index into a new palette brush from ChartUtilities.GetBrush; null or a
 * negative index gives no brush, and other value types go to Checker.
 */
using LorbeLix.Foundation;
using System.Globalization;
using System.Windows.Data;

namespace LorbeLix.Widgets.Charting;

public class ColorIndexToBrushConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		switch (value)
		{
			case null:
			case int and < 0:
				return null;
			case int index:
				return ChartUtilities.GetBrush(index);
			default:
				throw Checker.NewWrongPlaceException();
		}
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
