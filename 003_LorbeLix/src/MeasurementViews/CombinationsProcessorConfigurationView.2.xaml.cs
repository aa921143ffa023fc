/*
 * Wires a combinations processor's configuration view to its view model while the view is active,
 * and handles two destructive edits: deleting a channel group and excluding sum channels. Both
 * edits ask the shared graph which vertices depend on the affected output heads, ask the user to
 * confirm when anything besides the head would be affected, then remove references from the
 * measurement and channel pools before changing the configuration. Hovering a channel highlights
 * the matching channel entry in the first group that contains it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using Splat;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Channels;
using static LorbeLix.Measurements.CombinationsProcessor;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;

namespace LorbeLix.MeasurementViews;

public partial class CombinationsProcessorConfigurationView
{
    /// <summary>
    /// Resolved from Splat's locator when the view is constructed; the delete and exclude handlers
    /// use these instances to find dependants and drop references.
    /// </summary>
    private readonly Graph _graph = Locator.Current.GetService<Graph>().NotNull();
    private readonly MeasurementPool _measurementPool = Locator.Current.GetService<MeasurementPool>().NotNull();
    private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>().NotNull();

    public CombinationsProcessorConfigurationView()
    {
        InitializeComponent();

        // Every binding and subscription below is added to the activation's disposables, so all of
        // them are torn down on deactivation and rebuilt on the next activation.
        this.WhenActivated(disposables =>
        {
            _propertyGrid.InitializeCustomEditors();

            // The checkbox is set once from the configuration rather than bound; later changes go
            // only through the click handler, which may also revert the box.
            var configuration = (CombinationsConfiguration)ViewModel.NotNull().Processor.Configuration;
            _includeSumChannelsCheckBox.IsChecked = configuration.IsSumChannelsIncluded;

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.ChannelGroups,
                    view => view._channelGroupsItemsControl.ItemsSource)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.ChannelMaskViewModels,
                    view => view._channelGroupItemsControl.ItemsSource)
                .DisposeWith(disposables);

            // Labels come from the first group's channels, so this binding reads ChannelGroups[0].
            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.ChannelGroups[0].Channels,
                    view => view._channelLabelsControl.ItemsSource)
                .DisposeWith(disposables);

            // While the processor runs, the view is disabled and the cover border below is shown,
            // so the configuration cannot be edited mid-run.
            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.IsProcessorRunning,
                    view => view.IsEnabled,
                    vv => !vv)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.IsProcessorRunning,
                    view => view._coverEverythingBorder.Visibility)
                .DisposeWith(disposables);

            this.Bind(
                    ViewModel,
                    viewModel => viewModel.Configuration.Name,
                    view => view._nameTextBox.Text)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.Configuration,
                    view => view._propertyGrid.Configuration)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.EditingChannel.ChannelLabel,
                    view => view._channelTextBlock.Text,
                    vv => $"{vv}:")
                .DisposeWith(disposables);

            // Hidden rather than Collapsed keeps the pin area's layout space when a non-physical
            // channel is being edited.
            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.EditingChannel.Channel,
                    view => view._pinGrid.Visibility,
                    vv => vv is PhysicalChannel ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.EditingChannel.Channel.ChannelNumber,
                    view => view._channelNumberTextBlock.Text)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.EditingChannel.Channel.DisplayName,
                    view => view._channelDisplayNameTextBlock.Text)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.EditingChannelViewModel,
                    view => view._channelControl.ViewModel)
                .DisposeWith(disposables);

            // This and the next binding make the configuration panel and the selection panel
            // mutually exclusive.
            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.IsEditingChannel,
                    view => view._channelConfigPanel.Visibility,
                    vv => vv ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    viewModel => viewModel.IsEditingChannel,
                    view => view._channelSelectionPanel.Visibility,
                    vv => vv ? Visibility.Collapsed : Visibility.Visible)
                .DisposeWith(disposables);
            
            // Two-way, so unchecking the back toggle leaves editing mode in the view model.
            this.Bind(
                    ViewModel,
                    viewModel => viewModel.IsEditingChannel,
                    view => view._backToggleButton.IsChecked)
                .DisposeWith(disposables);

            _addChannelGroupButton
                .Events()
                .Click
                .Select(_ => Unit.Default)
                .InvokeCommand(this, x => x.ViewModel.AddChannelMaskCommand)
                .DisposeWith(disposables);

            // The transition direction is set before cycling, so the content swap animates in the
            // matching direction: previous slides right, next slides left.
            _navigatePreviousButton
                .Events()
                .Click
                .Subscribe(_ =>
                {
                    _channelControl.Direction = TransitioningContentControl.TransitionDirection.Right;
                    ViewModel.NotNull().CycleEditingChannel(-1);
                })
                .DisposeWith(disposables);
            _navigateNextButton
                .Events()
                .Click
                .Subscribe(_ =>
                {
                    _channelControl.Direction = TransitioningContentControl.TransitionDirection.Left;
                    ViewModel.NotNull().CycleEditingChannel(+1);
                })
                .DisposeWith(disposables);
        });
    }

    private void _templatedDeleteChannelGroupButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Reached only from the templated button whose DataContext is a channel mask view model;
        // anything else is reported and ignored.
        if (sender is not Button button || button.DataContext is not ChannelMaskViewModel channelMaskViewModel)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        var viewModel = ViewModel.NotNull();
        // The group's position in the list doubles as its output head index on the processor.
        var index = viewModel.ChannelMaskViewModels.IndexOf(channelMaskViewModel);
        var processor = viewModel.Processor;

        // The head itself is the first entry of the result, so a count above one means other
        // vertices depend on this group and confirmation is needed.
        var affectedChannels = _graph.GetPredecessorsInBfsOrder(new Head(processor.Id, index));
        if (affectedChannels.Count > 1)
        {
            var deleteConfirmationText = StoryTeller.GetDeleteConfirmationText(
                $"Are you sure you want to delete this group of '{processor.DisplayName}'?", 
                processor,
                affectedChannels);
            // A null dialog result becomes false here, so dismissing the box also cancels the
            // delete.
            if (MessagingInteractions.ShowMessageBox(
                    deleteConfirmationText, 
                    "Delete group", 
                    icon: MessageBoxImage.Question).GetValueOrDefault() == false)
                return;
        }

        // References are removed while the index still identifies this group; the mask is removed
        // from the configuration only afterwards.
        _measurementPool.RemoveReferencesToHead(processor, index);
        _channelPool.RemoveReferencesToHead(processor, index);
        
        var combinationsConfiguration = (CombinationsConfiguration)viewModel.Configuration;
        combinationsConfiguration.ChannelMasks.RemoveAt(index);
    }

    private void _includeSumChannelsCheckBox_OnClick(object sender, RoutedEventArgs e)
    {
        var processor = ViewModel.NotNull().Processor;
        var configuration = (CombinationsConfiguration)processor.Configuration;
        
        // Including sum channels removes nothing, so the flag is set without confirmation.
        if (_includeSumChannelsCheckBox.IsChecked == true)
        {
            configuration.IsSumChannelsIncluded = true;
            return;
        }
            
        var sumHeads = new List<Head>();
        var sumHeadPredecessors = new List<IVertex>();
        // Sum heads are numbered after the group heads: with 3 masks and 4 channels the sum heads
        // have indices 3, 4, 5 and 6.
        var offset = configuration.ChannelMasks.Count;

        for (var i = 0; i < configuration.AllChannels.Count; i++)
        {
            var sumHeadIndex = offset + i;
            var head = new Head(processor.Id, sumHeadIndex);
            var predecessors = _graph.GetPredecessorsInBfsOrder(head);
            
            sumHeads.Add(head);
            // Skip(1) drops the head itself, keeping only its dependants for the confirmation
            // text.
            sumHeadPredecessors.AddRange(predecessors.Skip(1));
        }
        
        if (sumHeadPredecessors.Count > 0)
        {
            var deleteConfirmationText = StoryTeller.GetDeleteConfirmationTextForSumHeads(
                $"Are you sure you want to exclude sum channels of '{processor.DisplayName}'?",
                sumHeads,
                sumHeadPredecessors);
            // As in group deletion, a null result counts as a refusal.
            if (MessagingInteractions.ShowMessageBox(
                    deleteConfirmationText, 
                    "Exclude sum channels", 
                    icon: MessageBoxImage.Question).GetValueOrDefault() == false)
            {
                // The click has already unchecked the box, so it is set back to reflect the
                // unchanged configuration.
                _includeSumChannelsCheckBox.IsChecked = true; // revert change
                return;
            }
        }
        
        // References to every sum head are removed, even when no dependants were found and no
        // dialog was shown.
        foreach (var sumHead in sumHeads)
        {
            _measurementPool.RemoveReferencesToHead(processor, sumHead.Index);
            _channelPool.RemoveReferencesToHead(processor, sumHead.Index);
        }

        configuration.IsSumChannelsIncluded = false;
    }

    private void OnChannelMouseEnter(object sender, MouseEventArgs e)
    {
        SetChannelHighlight(sender, true);
    }
    
    private void OnChannelMouseLeave(object sender, MouseEventArgs e)
    {
        SetChannelHighlight(sender, false);
    }

    /// <summary>
    /// Searches the groups in order and highlights or clears only the first channel entry whose
    /// measurement channel matches the hovered one.
    /// </summary>
    private void SetChannelHighlight(object sender, bool isHighlighted)
    {
        // Hovered elements that are not framework elements, or whose DataContext is some other
        // type, are ignored.
        var vm = (sender as FrameworkElement)?.DataContext as SelectableMeasurementChannel;
        if (vm == null)
        {
            return;
        }
        
        foreach (var groupVm in ViewModel.NotNull().ChannelGroups)
        {
            var channelVm = groupVm.Channels.FirstOrDefault(x => x.MeasurementChannel == vm.Channel);
            if (channelVm != null)
            {
                channelVm.IsHighlighted = isHighlighted;
                return;
            }
        }
    }
}
