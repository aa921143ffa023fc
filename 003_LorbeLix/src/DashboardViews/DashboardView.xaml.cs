/*
 * Code-behind for the dashboard view; it only loads its XAML and binds to a DashboardViewModel.
 */
using ReactiveUI;

namespace LorbeLix.DashboardViews;

public partial class DashboardView : ReactiveUserControl<DashboardViewModel>
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
