/*
 * Wires the server configuration panel to a ServerConfigurationViewModel resolved from Splat's
 * locator during construction. Every binding is created when the view activates and disposed
 * together when it deactivates. The view model drives enablement, tooltips, the access-mode and
 * channel choices and the port. The toggle switch mirrors IsEnabled and raises the enable and
 * disable commands.
 */
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Splat;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using LorbeLix.Measurements.Base;
using LorbeLix.Widgets;
using ElriVik.TimeTagger;

namespace LorbeLix.Device;

public partial class ServerConfigurationView
{
    public ServerConfigurationView()
    {
        InitializeComponent();

        ViewModel = Locator.Current.GetService<ServerConfigurationViewModel>();

        // Setting DataContext as well lets plain XAML bindings resolve against the same view model
        // as the ReactiveUI bindings.
        DataContext = ViewModel;

        this.WhenActivated(d =>
        {
            this.OneWayBind(ViewModel, vm => vm.IsSupported, v => v.IsEnabled)
                .DisposeWith(d);

            this.OneWayBind(ViewModel, vm => vm.ToolTip, v => v.ToolTip)
                .DisposeWith(d);

            this.OneWayBind(ViewModel, vm => vm.AccessModes, v => v._accessModeComboBox.ItemsSource)
                .DisposeWith(d);

            this.Bind(ViewModel, vm => vm.AccessMode, v => v._accessModeComboBox.SelectedValue)
                .DisposeWith(d);

            this.OneWayBind(ViewModel, vm => vm.ListCollectionView, v => v._channelsComboBox.ItemsSource)
                .DisposeWith(d);

            this.OneWayBind(ViewModel, vm => vm.SelectedChannels, v => v._channelsComboBox.SelectedItems)
                .DisposeWith(d);

            this.OneWayBind(ViewModel, vm => vm.CanConfigure, v => v._serverToggleSwitch.IsEnabled)
                .DisposeWith(d);

            this.OneWayBind(ViewModel, vm => vm.CanConfigureText, v => v._serverToggleSwitch.ToolTip)
                .DisposeWith(d);

            // The channel picker is shown only in Listen mode and collapsed for every other access
            // mode.
            this.OneWayBind(ViewModel, vm => vm.AccessMode, v => v._channelsPanel.Visibility,
                vv => vv == AccessMode.Listen ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(d);

            // The view-to-model converter casts the box value to uint, and the model value passes
            // to the box unchanged.
            this.Bind(ViewModel, vm => vm.Port, v => v._portTextBox.Value,
                    vv => vv,
                    vm => (uint) vm!)
                .DisposeWith(d);

            // The settings panel is enabled only while the switch is off, so port, mode and
            // channels stay fixed while the server runs.
            this.WhenAnyValue(x => x._serverToggleSwitch.IsOn)
                .Select(x => !x)
                .BindTo(this, x => x._serverSettingsPanel.IsEnabled)
                .DisposeWith(d);

            this.Bind(ViewModel, vm => vm.IsEnabled, v => v._serverToggleSwitch.IsOn)
                .DisposeWith(d);

            // SwitchedOn and SwitchedOff invoke the enable and disable commands.
            this.BindCommand(ViewModel, vm => vm.EnableServerCommand, v => v._serverToggleSwitch,
                    nameof(ToggleSwitch.SwitchedOn))
                .DisposeWith(d);

            this.BindCommand(ViewModel, vm => vm.DisableServerCommand, v => v._serverToggleSwitch,
                    nameof(ToggleSwitch.SwitchedOff))
                .DisposeWith(d);
        });
    }
}
