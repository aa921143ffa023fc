/*
 * Code-behind for the fitting view that only loads the content defined in its XAML.
 */
using System.Windows.Controls;

namespace LorbeLix.MeasurementViews;

/// <summary>
/// Interaction logic for FittingView.xaml
/// </summary>
public partial class FittingView : UserControl
{
    public FittingView()
    {
        InitializeComponent();
    }
}
