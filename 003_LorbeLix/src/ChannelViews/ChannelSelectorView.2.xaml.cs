/*
 * Lets the user pick the source channel for a measurement channel, plus a processor head and, for
 * analog channels, an edge. Each activation binds the combobox, head selector and edge toggle
 * two-way to the view model's MeasurementChannel. Visibility rules depend on whether a channel is
 * selected.
 */
using LorbeLix.Measurements.Base;
using LorbeLix.Widgets;
using ReactiveUI;
using System.Reactive.Disposables.Fluent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LorbeLix.ChannelViews;

public partial class ChannelSelectorView
{
    public ChannelSelectorView()
    {
        InitializeComponent();
        
        this.WhenActivated(disposables =>
        {
            DataContext = ViewModel; 
            
            // Each new Channels value is wrapped in a ListCollectionView grouped by
            // SourceViewModel, so the dropdown lists channels under their source.
            this.OneWayBind(ViewModel, vm => vm.Channels, v => v._channelSelectionCombobox.ItemsSource,
                    vm =>
                    {
                        var cvs = new ListCollectionView(vm);
                        cvs.GroupDescriptions.Add(new PropertyGroupDescription(nameof(IChannel.SourceViewModel)));
                        return cvs;
                    })
                .DisposeWith(disposables);

            // This binding is two-way: picking an item writes MeasurementChannel.Channel.
            this.Bind(ViewModel, vm => vm.MeasurementChannel.Channel, v => v._channelSelectionCombobox.SelectedItem)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, vm => vm.IsProcessorHead, v => v._processorHeadNameComboBox.Visibility)
                .DisposeWith(disposables);
            
            this.OneWayBind(ViewModel, vm => vm.ProcessorHeadNames, v => v._processorHeadNameComboBox.ItemsSource)
                .DisposeWith(disposables);
            
            this.Bind(ViewModel, vm => vm.MeasurementChannel.ChannelHeadIndex, v => v._processorHeadNameComboBox.SelectedIndex)
                .DisposeWith(disposables);
            
            this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.Channel.DisplayName, v => v._channelSelectionCombobox.ToolTip)
                .DisposeWith(disposables);
            
            // Checked means Rising; unchecked or indeterminate (null) maps back to Falling.
            this.Bind(ViewModel, vm => vm.MeasurementChannel.ChannelEdge, v => v._toggleEdge.IsChecked,
                    vv => vv == ChannelEdge.Rising, vv => vv == true ? ChannelEdge.Rising : ChannelEdge.Falling)
                .DisposeWith(disposables);

            // For example, a selected channel that is not analog yields Collapsed; only a selected
            // Analog channel shows the toggle.
            this.WhenAnyValue(x => x.ViewModel.IsChannelSelected,
                    x => x.ViewModel.MeasurementChannel.Channel.ChannelType,
                    (selected, type) => selected && type == ChannelType.Analog ? Visibility.Visible : Visibility.Collapsed)
                .BindTo(this, x => x._toggleEdge.Visibility)
                .DisposeWith(disposables);

            // Marking every wheel event handled keeps scrolling over the combobox from changing
            // the selected channel.
            _channelSelectionCombobox.PreviewMouseWheel += (_, e) => e.Handled = true;

            this.OneWayBind(ViewModel, vm => vm.IsChannelSelected, v => v._selectChannelTextBlock.Visibility,
                    vv => vv ? Visibility.Collapsed : Visibility.Visible)
                .DisposeWith(disposables);
            
            // This binding uses the default converter, so the rectangle shows only once a channel
            // is selected, the opposite of the prompt text.
            this.OneWayBind(ViewModel, vm => vm.IsChannelSelected, v => v._hideDropdownRect.Visibility)
                .DisposeWith(disposables);
        });
        
        _channelSelectionCombobox.ItemTemplateSelector = new ComboBoxTemplateSelector();
    }
}
