/*
 * Hides the close button of the tab whose header is exactly the string "Home". It also sets that
 * tab's CanClose to false, a side effect that remains after the conversion.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using LorbeLix.Foundation;
using Syncfusion.Windows.Tools.Controls;

namespace LorbeLix.Converters;

/// <summary>
/// Multivalue converter to disable the close button of HomePage
/// </summary>
public class TabHeaderToVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Empty input or a non-TabItemExt first value is reported through Checker and falls back
        // to Visible, so the button stays usable.
        if (values.Length == 0 || values[0] is not TabItemExt tabItemExt)
        {
            Checker.ShouldNotBeHere();
            return Visibility.Visible;
        }

        const Visibility returnVisibility = Visibility.Collapsed;

        if (tabItemExt.Header == null)
        {
            Checker.ShouldNotBeHere();
            return Visibility.Visible;
        }

        // Object equality on the header, so only a string header "Home" matches, case-sensitively;
        // any other header content keeps the button visible.
        if (tabItemExt.Header.Equals("Home"))
        {
            tabItemExt.CanClose = false;
            return returnVisibility;
        }

        return Visibility.Visible;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
