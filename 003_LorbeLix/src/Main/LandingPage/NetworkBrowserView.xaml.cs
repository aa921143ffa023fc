using System;
using System.Windows.Controls;
using System.Windows.Data;
using LorbeLix.Converters;
using LorbeLix.Main.LandingPage.NetworkBrowser;

namespace LorbeLix.Main.LandingPage;

/// <summary>
/// Interaction logic for NetworkBrowserView.xaml
/// </summary>
public partial class NetworkBrowserView : UserControl
{

    /// <summary>
    /// Creates a new instance of the <see cref="NetworkBrowserView"/> class.
    /// </summary>
    public NetworkBrowserView()
    {
        // InitializeComponent must run first, since it builds the XAML tree that uses
        // ServerCountToPageNumberConverter.
        InitializeComponent();
    }

    /// <summary>
    /// Converter that converts the server count to the index of the page that should be displayed.
    /// </summary>
    public static IValueConverter ServerCountToPageNumberConverter { get; } = LambdaValueConverter.Create<int, int>(count => count == 0 ? 0 : 1);
}
