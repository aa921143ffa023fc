/*
 * Binds the processor settings view to its model each time the view is activated, and all bindings
 * are released on deactivation. While the processor runs, the whole control is disabled and a
 * covering border is shown over it.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;
using ReactiveUI;

namespace LorbeLix.MeasurementViews
{
    /// <summary>
    /// Interaction logic for ProcessorConfigurationView.xaml
    /// </summary>
    public partial class ProcessorConfigurationView
    {
        public ProcessorConfigurationView()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                // Runs before the configuration is bound to the grid, on every activation.
                _propertyGrid.InitializeCustomEditors();

                this.OneWayBind(ViewModel, vm => vm.IsProcessorRunning,
                        v => v.IsEnabled, vv => !vv)
                    .DisposeWith(disposables);

                // Relies on ReactiveUI's default bool-to-Visibility conversion, so the border
                // shows only while the processor runs.
                this.OneWayBind(ViewModel, vm => vm.IsProcessorRunning,
                        v => v._coverEverythingBorder.Visibility)
                    .DisposeWith(disposables);

                // Two-way, so typing in the box writes straight into Configuration.Name.
                this.Bind(ViewModel, vm => vm.Configuration.Name,
                        v => v._nameTextBox.Text)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.Configuration,
                        v => v._propertyGrid.Configuration)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.ChannelGroups,
                        v => v._channelGroupsItemsControl.ItemsSource)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.AddChannelGroupCommand,
                        v => v._addChannelGroupButton)
                    .DisposeWith(disposables);

                // Collapsed rather than Hidden, so the button takes no layout space when groups
                // cannot be added.
                this.OneWayBind(ViewModel, vm => vm.CanAddChannelGroups,
                        v => v._addChannelGroupButton.Visibility, vv =>
                            vv ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
            });
        }
    }
}
