/*
 * Collapses the tab whose header equals Home and, as a side effect, makes it non-closable. Other
 * tabs stay Visible, and so do unexpected inputs after Checker.ShouldNotBeHere reports them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Syncfusion.Windows.Tools.Controls;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class TabHeaderToVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length == 0
            || values[0] is not TabItemExt tab)
        {
            Checker.ShouldNotBeHere();
            return Visibility.Visible;
        }

        if (tab.Header == null)
        {
            Checker.ShouldNotBeHere();
            return Visibility.Visible;
        }

        // This is object equality, so only a header that is the string Home matches, not a header
        // element that merely shows that text.
        if (tab.Header.Equals("Home"))
        {
            tab.CanClose = false;
            return Visibility.Collapsed;
        }

        return Visibility.Visible;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
