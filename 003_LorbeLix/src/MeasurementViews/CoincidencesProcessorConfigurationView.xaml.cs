/*
 * Lets the user edit a coincidences processor's configuration: its name, property grid, channel
 * groups and the channel currently being edited, all bound to the view model. The graph and the
 * measurement and channel pools are resolved from the Splat locator before InitializeComponent.
 * Bindings and button subscriptions are created on each activation and disposed on deactivation,
 * and the whole control is disabled and covered while the processor runs. Handlers attached to
 * each channel-group template add channels through a grouped combo box and delete a group after
 * confirmation, first clearing pool references to that group's head. They also swap the group-name
 * watermark on focus changes.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Measurements.Base;
using LorbeLix.Utilities;
using LorbeLix.Widgets;
using Syncfusion.Windows.Controls.Input;

namespace LorbeLix.MeasurementViews;

public partial class CoincidencesProcessorConfigurationView : ReactiveUserControl<CoincidencesProcessorConfigurationViewModel> {
    /// <summary>
    /// Used only to list the predecessors of a group's head, so the delete confirmation can show
    /// what depends on that group.
    /// </summary>
    private readonly Graph _graph;
    private readonly MeasurementPool _measurementPool;
    private readonly ChannelPool _channelPool;

    public CoincidencesProcessorConfigurationView() {
        _graph = Locator.Current.GetService<Graph>().NotNull();
        _measurementPool = Locator.Current.GetService<MeasurementPool>().NotNull();
        _channelPool = Locator.Current.GetService<ChannelPool>().NotNull();

        InitializeComponent();

        this.WhenActivated(disposables => {
                           _propertyGrid.InitializeCustomEditors();
            // Runs on every activation, but after the first run the content no longer contains
            // "(+)", so the glyph is never inserted twice.
            _addChannelGroupButton.Content = ((string)_addChannelGroupButton.Content).Replace("(+)", "➕");
                           // common
                           this.OneWayBind(ViewModel, vm => vm.Sublists, v => v._channelGroupItemsControl.ItemsSource)
                               .DisposeWith(disposables);
                           // The converter inverts the flag, so the view is enabled only while the
                           // processor is not running.
                           this.OneWayBind(ViewModel, vm => vm.IsProcessorRunning, v => v.IsEnabled,
                                           vv => !vv)
                               .DisposeWith(disposables);

                           // cover "channel selection panel" & "channel config panel"
                           this.OneWayBind(ViewModel, vm => vm.IsProcessorRunning, v => v._coverEverythingBorder.Visibility)
                               .DisposeWith(disposables);

                           // "channel selection panel"
                           this.Bind(ViewModel, vm => vm.Configuration.Name, v => v._nameTextBox.Text)
                               .DisposeWith(disposables);
                           this.OneWayBind(ViewModel, vm => vm.Configuration, v => v._propertyGrid.Configuration)
                               .DisposeWith(disposables);

                           // "channel config panel"
                           this.OneWayBind(ViewModel, vm => vm.EditingChannel.ChannelLabel, v => v._channelTextBlock.Text,
                                           vv => vv + ":")
                               .DisposeWith(disposables);
                           // The pin grid appears only when the edited channel is a
                           // PhysicalChannel; any other channel kind collapses it.
                           this.OneWayBind(ViewModel, vm => vm.EditingChannel.Channel, v => v._pinGrid.Visibility,
                                           vv => vv is PhysicalChannel ? Visibility.Visible : Visibility.Collapsed)
                               .DisposeWith(disposables);
                           this.OneWayBind(ViewModel, vm => vm.EditingChannel.Channel.ChannelNumber, v => v._channelNumberTextBlock.Text)
                               .DisposeWith(disposables);
                           this.OneWayBind(ViewModel, vm => vm.EditingChannel.Channel.DisplayName, v => v._channelDisplayNameTextBlock.Text)
                               .DisposeWith(disposables);
                           this.OneWayBind(ViewModel, vm => vm.EditingChannelViewModel, v => v._channelControl.ViewModel)
                               .DisposeWith(disposables);

                           // Hidden, unlike Collapsed, keeps each panel's layout space, so
                           // switching between the config and selection panels does not resize the
                           // view.
                           this.OneWayBind(ViewModel, vm => vm.IsEditingChannel, v => v._channelConfigPanel.Visibility,
                                           vv => vv ? Visibility.Visible : Visibility.Hidden)
                               .DisposeWith(disposables);
                           this.OneWayBind(ViewModel, vm => vm.IsEditingChannel, v => v._channelSelectionPanel.Visibility,
                                           vv => vv ? Visibility.Hidden : Visibility.Visible)
                               .DisposeWith(disposables);
                           // Two-way, so unchecking the back toggle leaves editing mode and flips
                           // both panels above.
                           this.Bind(ViewModel, vm => vm.IsEditingChannel, v => v._backToggleButton.IsChecked)
                               .DisposeWith(disposables);

                           // The click args are mapped to Unit so the stream matches the add-group
                           // command's input type.
                           _addChannelGroupButton.Events().Click.Select(_ => Unit.Default).InvokeCommand(this,
                                                                                                         x => x.ViewModel!.AddChannelGroupCommand)
                               .DisposeWith(disposables);
                           _navigatePreviousButton.Events().Click.Subscribe(_ => {
                               // The direction is set before cycling so the transition slides the
                               // right way; the previous button moves by -1 and slides right, the
                               // next button moves by +1 and slides left.
                               _channelControl.Direction = TransitioningContentControl.TransitionDirection.Right;
                               ViewModel.NotNull().CycleEditingChannel(-1);
                           }).DisposeWith(disposables);
                           _navigateNextButton.Events().Click.Subscribe(_ => {
                               _channelControl.Direction = TransitioningContentControl.TransitionDirection.Left;
                               ViewModel.NotNull().CycleEditingChannel(1);
                           }).DisposeWith(disposables);
                       });
    }

    private void _templatedAddChannelComboBox_OnInitialized(object sender, EventArgs e) {
        if (sender is not ComboBox comboBox) {
            Checker.ShouldNotBeHere();
            return;
        }

        // Each templated combo box gets its own collection view over the channels, so selection
        // and currency are not shared between groups, and the items are grouped by their
        // SourceViewModel property.
        var view = new ListCollectionView(ViewModel.NotNull().Channels);
        view.GroupDescriptions.Add(new PropertyGroupDescription("SourceViewModel"));
        comboBox.ItemsSource = view;
    }

    private void _templatedAddChannelComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (sender is not ComboBox comboBox || comboBox.DataContext is not MeasurementChannelSublist sublist) {
            Checker.ShouldNotBeHere();
            return;
        }

        // Also reached when the selection is reset to null at the end of this handler, so that
        // second event adds nothing.
        if (comboBox.SelectedItem is not IChannel channel) {
            return;
        }

        // For example, a sublist with 3 channels and 2 minimum required channels gives 3 - 2 + 1 =
        // 2, which picks the new channel's label.
        var minimumRequiredListItemNumbers = sublist.List.Count - sublist.MinimumRequiredChannels + 1;
        var channelLabel = ViewModel.NotNull().Configuration.GetChannelLabel(minimumRequiredListItemNumbers);
        sublist.AddChannel(new MeasurementChannel(channelLabel) { Channel = channel });

        // Clearing the selection lets the combo act as an add button, so the same channel can be
        // picked again.
        comboBox.SelectedItem = null;
    }

    private void _templatedAddChannelComboBox_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e) {
        // Marking the preview event handled stops the wheel from changing the selection, which
        // would otherwise add a channel.
        e.Handled = true;
    }

    private void _templatedDeleteChannelGroupButton_OnClick(object sender, RoutedEventArgs e) {
        if (sender is not Button button
            || button.DataContext is not MeasurementChannelSublist sublist
            || ViewModel.NotNull().Configuration.Channels is not MeasurementChannelMultilist multilist) {
            Checker.ShouldNotBeHere();
            return;
        }

        // The index is read before removal; together with the processor id it forms the Head used
        // for the dependency list and for clearing references.
        var sublistNumber = multilist.Sublists.IndexOf(sublist);
        var monitor = ViewModel.NotNull().Processor;
        var canContinue = ChromelessMessageBox.Show(StoryTeller.GetDeleteConfirmationText($"Are you sure you want to delete this group of '{monitor.DisplayName}'?", monitor, _graph.GetPredecessorsInBfsOrder(new Head(monitor.Id, sublistNumber))), "Delete group", MessageBoxButton.YesNo, MessageBoxImage.Question);

        // A null dialog result, for example a closed window, counts as No.
        if (canContinue ?? false) {
            // References are cleared while sublistNumber still names this group, before removal
            // can shift the indices of later groups.
            _measurementPool.RemoveReferencesToHead(monitor, sublistNumber);
            _channelPool.RemoveReferencesToHead(monitor, sublistNumber);

            multilist.RemoveSublist(sublist);
        }
    }

    private void _channelGroupNameTextBoxGotFocus(object sender, RoutedEventArgs e) {
        if (sender is not SfTextBoxExt textBox) {
            return;
        }

        // Removing the watermark binding and blanking it hides the implicit name while the user
        // types; LostFocus restores it.
        BindingOperations.ClearBinding(textBox, SfTextBoxExt.WatermarkProperty);
        textBox.Watermark = string.Empty;
    }

    private void _channelGroupNameTextBoxLostFocus(object sender, RoutedEventArgs e) {
        if (sender is not SfTextBoxExt textBox || textBox.DataContext is not MeasurementChannelSublist sublist) {
            return;
        }

        // Rebinding one-way to the sublist's ImplicitName brings back the placeholder, which
        // tracks that name.
        var binding = new Binding("ImplicitName") {
            Source = sublist, Mode = BindingMode.OneWay,
        };

        BindingOperations.SetBinding(textBox, SfTextBoxExt.WatermarkProperty, binding);
    }
}
