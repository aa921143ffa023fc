/*
 * Builds a compact server-configuration control. After the XAML loads, it takes its view model
 * from the Splat locator and sets it as the data context. On each activation it binds the view
 * model's properties to the control and its named children. It disposes those bindings when the
 * control deactivates. Only the access mode binding is two-way; the others flow from view model to
 * view.
 */
namespace LorbeLix.Device;

using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Foundation;
using ReactiveUI;
using Splat;
using ElriVik.TimeTagger;

/// <summary>
/// Interaction logic for ServerConfigurationMiniView.xaml.
/// </summary>
public partial class ServerConfigurationMiniView
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ServerConfigurationMiniView"/> class.
    /// </summary>
    public ServerConfigurationMiniView()
    {
        InitializeComponent();
        ViewModel = Locator.Current.GetService<ServerConfigurationViewModel>();
        // Setting DataContext as well lets the XAML's own bindings use the same view model
        // instance.
        DataContext = ViewModel;
        this.WhenActivated(
            d =>
            {
                this.OneWayBind(ViewModel, vm => vm.IsSupported, v => v.IsEnabled)
                    .DisposeWith(d);
                this.OneWayBind(ViewModel, vm => vm.ToolTip, v => v.ToolTip)
                    .DisposeWith(d);
                // The on and off indicators read the same flag, the second through the inverse
                // hint, so they show opposite states.
                this.OneWayBind(ViewModel, vm => vm.IsEnabled, v => v._serverIsOn.Visibility)
                    .DisposeWith(d);
                this.OneWayBind(
                    ViewModel,
                    vm => vm.IsEnabled,
                    v => v._serverIsOff.Visibility,
                    BooleanToVisibilityHint.Inverse)
                    .DisposeWith(d);

                this.OneWayBind(ViewModel, vm => vm.AccessModes, v => v._accessModeComboBox.ItemsSource)
                    .DisposeWith(d);
                // This binding is two-way, so picking an entry in the combo box writes back to
                // AccessMode.
                this.Bind(ViewModel, vm => vm.AccessMode, v => v._accessModeComboBox.SelectedValue)
                    .DisposeWith(d);

                this.OneWayBind(ViewModel, vm => vm.ListCollectionView, v => v._channelsComboBox.ItemsSource)
                    .DisposeWith(d);
                this.OneWayBind(ViewModel, vm => vm.SelectedChannels, v => v._channelsComboBox.SelectedItems)
                    .DisposeWith(d);
                // The channels panel shows only when AccessMode is Server; any other mode
                // collapses it.
                this.OneWayBind(
                    ViewModel,
                    vm => vm.AccessMode,
                    v => v._channelsPanel.Visibility,
                    vv => vv == AccessMode.Server ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(d);
            });
    }
}
