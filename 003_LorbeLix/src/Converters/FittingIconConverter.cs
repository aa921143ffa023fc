/*
 * Maps a fitting name to a Geometry resource by capitalising its first letter and appending
 * "FittingIcon".
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace LorbeLix.Converters;

public class FittingIconConverter : OneWayValueConverterBase
{
    public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Null, non-string or empty input returns null; the empty check keeps name[0] from
        // throwing.
        if (value is not string name || name.Length == 0)
        {
            return null;
        }

        // e.g. "gaussian" -> GaussianFittingIcon
        var key = $"{char.ToUpperInvariant(name[0])}{name[1..]}FittingIcon";
        // A single-letter name such as "a" becomes "AFittingIcon"; a missing resource or missing
        // application gives null.
        return Application.Current?.TryFindResource(key) as Geometry;
    }
}
