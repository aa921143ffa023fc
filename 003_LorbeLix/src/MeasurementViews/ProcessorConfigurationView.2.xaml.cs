/*
 * Connects a ReactiveUI WPF view to its processor configuration view model, creating every binding
 * when the view activates and disposing them all when it deactivates. While the processor runs,
 * the whole control is disabled and a cover border is shown. The view switches between a channel
 * selection panel and a channel editing panel based on IsEditingChannel. Previous and next buttons
 * set the slide direction of the channel control and then step the edited channel backward or
 * forward.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using ReactiveUI;
using ReactiveMarbles.ObservableEvents;
using Splat;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.MeasurementViews
{
    /// <summary>
    /// Interaction logic for ProcessorConfigurationView.xaml
    /// </summary>
    public partial class ProcessorConfigurationView : ReactiveUserControl<ProcessorConfigurationViewModel>
    {
        public ProcessorConfigurationView()
        {
            this.InitializeComponent();

            // Each binding and subscription is added to the activation's disposables, so all of
            // them are removed on deactivation and built again the next time the view activates.
            this.WhenActivated(disposables =>
            {
                // Custom editors are set up before the Configuration binding further down hands a
                // configuration to the grid.
                _propertyGrid.InitializeCustomEditors();

                // Disable property grid when processor is running
                this.OneWayBind(ViewModel, vm => vm.IsProcessorRunning, v => v.IsEnabled, vv => !vv)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsProcessorRunning, v => v._coverEverythingBorder.Visibility)
                    .DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.Configuration.Name, v => v._nameTextBox.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.Configuration, v => v._propertyGrid.Configuration)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ChannelGroups, v => v._channelGroupsItemsControl.ItemsSource)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.AddChannelGroupCommand, v => v._addChannelGroupButton)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CanAddChannelGroups, v => v._addChannelGroupButton.Visibility,
                    vv => vv ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);
                // The label gets a trailing colon, so a channel labelled "A" shows as "A:".
                this.OneWayBind(ViewModel, vm => vm.EditingChannel!.ChannelLabel, v => v._channelTextBlock.Text,
                        vv => vv + ":")
                    .DisposeWith(disposables);

                // Hidden keeps the pin grid's layout space for non-physical channels, so the
                // surrounding controls do not shift when switching channels.
                this.OneWayBind(ViewModel, vm => vm.EditingChannel!.Channel, v => v._pinGrid.Visibility,
                        vv => vv is PhysicalChannel ? Visibility.Visible : Visibility.Hidden)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.EditingChannel!.Channel.SourceChannelNumber,
                        v => v._channelNumberTextBlock.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.EditingChannel!.Channel.DisplayName,
                        v => v._channelDisplayNameTextBlock.Text)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.EditingChannelViewModel, v => v._channelControl.ViewModel)
                    .DisposeWith(disposables);
                // This and the next binding use opposite mappings, so exactly one of the
                // configuration and selection panels is visible at a time.
                this.OneWayBind(ViewModel, vm => vm.IsEditingChannel, v => v._channelConfigPanel.Visibility,
                        vv => vv ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsEditingChannel, v => v._channelSelectionPanel.Visibility,
                        vv => vv ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposables);
                // The binding is two-way, so unchecking the back toggle sets IsEditingChannel to
                // false and returns to channel selection.
                this.Bind(ViewModel, vm => vm.IsEditingChannel, v => v._backToggleButton.IsChecked)
                    .DisposeWith(disposables);

                _navigatePreviousButton.Events().Click.Subscribe(_ =>
                {
                    // The direction is set before cycling, so the content change caused by
                    // CycleEditingChannel already uses it; previous slides right, next slides
                    // left.
                    _channelControl.Direction = TransitioningContentControl.TransitionDirection.Right;
                    ViewModel.NotNull().CycleEditingChannel(-1);
                }).DisposeWith(disposables);
                _navigateNextButton.Events().Click.Subscribe(_ =>
                {
                    _channelControl.Direction = TransitioningContentControl.TransitionDirection.Left;
                    ViewModel.NotNull().CycleEditingChannel(1);
                }).DisposeWith(disposables);
            });
        }
    }
}
