/*
 * Binds the channel selector to its view model on activation. The channel combobox lists the view
 * model's channels grouped by source, and its selection writes straight into the measurement
 * channel. A second combobox picks the processor head when the view model reports one applies. The
 * edge toggle is shown only for a selected physical channel. A prompt text and a rectangle switch
 * visibility depending on whether a channel is selected.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Widgets;

namespace LorbeLix.ChannelViews
{
    /// <summary>
    /// Code behind for <see cref="LorbeLix.ChannelViews.ChannelSelectorView"/>
    /// </summary>
    public partial class ChannelSelectorView
    {
        /// <summary>
        /// Initializes control and assigns <see cref="LorbeLix.Widgets.ComboBoxTemplateSelector"/>
        /// </summary>
        public ChannelSelectorView()
        {
            InitializeComponent();
            this.WhenActivated(disposables =>
            {
                DataContext = ViewModel;
                
                // Every new Channels value is wrapped in a new ListCollectionView grouped by each
                // item's SourceViewModel property, so the items appear under one heading per
                // source.
                this.OneWayBind(ViewModel, vm => vm.Channels, v => v._channelSelectionCombobox.ItemsSource, m =>
                {
                    var groupedChannels = new ListCollectionView(m);
                    
                    groupedChannels.GroupDescriptions.Add(new PropertyGroupDescription("SourceViewModel"));

                    return groupedChannels;
                }).DisposeWith(disposables);
                
                // Two-way binding: picking an item sets MeasurementChannel.Channel, and a channel
                // set elsewhere moves the selection.
                this.Bind(ViewModel, vm => vm.MeasurementChannel.Channel, v => v._channelSelectionCombobox.SelectedItem).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.IsProcessorHead, v => v._processorHeadNameComboBox.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ProcessorHeads, v => v._processorHeadNameComboBox.ItemsSource).DisposeWith(disposables);
                // Two-way binding, so the chosen head is written to
                // MeasurementChannel.ProcessorHead and changes made elsewhere show up here.
                this.Bind(ViewModel, vm => vm.MeasurementChannel.ProcessorHead, v => v._processorHeadNameComboBox.SelectedItem).DisposeWith(disposables);
                
                this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.Channel.DisplayName, v => v._channelSelectionCombobox.ToolTip).DisposeWith(disposables);
                // A checked toggle means Rising. Unchecked, and also the indeterminate null state,
                // maps to Falling, and Falling shows as unchecked.
                this.Bind(ViewModel, vm => vm.MeasurementChannel.ChannelEdge,
                        v => v._toggleEdge.IsChecked, vv=> vv == ChannelEdge.Rising,
                        vv => vv == true ? ChannelEdge.Rising : ChannelEdge.Falling)
                    .DisposeWith(disposables);
                // Combines two values, so the toggle is hidden both when nothing is selected and
                // when the selected channel is not Physical. For example, a selected Physical
                // channel gives Visible and a selected Simulation channel gives Collapsed.
                this.WhenAnyValue(x => x.ViewModel.IsChannelSelected, x => x.ViewModel.MeasurementChannel.Channel.ChannelType,
                        (selected, type) => (selected && type is ChannelType.Physical) ? Visibility.Visible : Visibility.Collapsed)
                    .BindTo(this, x => x._toggleEdge.Visibility)
                    .DisposeWith(disposables);
                // The prompt text shows only while no channel is selected.
                this.OneWayBind(ViewModel, vm => vm.IsChannelSelected, v => v._selectChannelTextBlock.Visibility, vv => vv ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposables);
                // Uses the default conversion, so the rectangle is visible only while a channel is
                // selected, the opposite of the prompt.
                this.OneWayBind(ViewModel, vm => vm.IsChannelSelected, v => v._hideDropdownRect.Visibility)
                    .DisposeWith(disposables);
            });
            
            // Assigned once after InitializeComponent, when the named combobox exists, rather than
            // on every activation.
            _channelSelectionCombobox.ItemTemplateSelector = new ComboBoxTemplateSelector();
        }
    }
}
