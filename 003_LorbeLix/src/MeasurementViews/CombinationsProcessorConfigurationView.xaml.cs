/*
 * Connects the combinations processor editor's controls to its view model when the view is
 * activated: channel groups, channel masks, the name and the configuration are bound, and the add
 * button runs the view model's command. While the processor runs, the whole control is disabled
 * and a translucent cover is shown. The sum-channel checkbox is read once from the configuration
 * and then only changes through its click handler. Hovering a channel inside a mask highlights the
 * matching channel in the group list.
 */
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base.Channels;
using static LorbeLix.Measurements.CombinationsProcessor;

namespace LorbeLix.MeasurementViews;

public partial class CombinationsProcessorConfigurationView
{
    public CombinationsProcessorConfigurationView()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            _propertyGrid.InitializeCustomEditors();

            // The direct cast throws if the processor carries any other configuration type.
            var configuration = (CombinationsConfiguration)ViewModel.NotNull().Processor.Configuration;

            // The checkbox is not bound, so later configuration changes reach it only through the
            // click handler.
            _includeSumChannelsCheckBox.IsChecked = configuration.IsSumChannelsIncluded;

            this.OneWayBind(
                    ViewModel,
                    vm => vm.ChannelGroups,
                    v => v._channelGroupsItemsControl.ItemsSource
                )
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    vm => vm.ChannelMaskViewModels,
                    v => v._channelMaskItemsControl.ItemsSource
                )
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    vm => vm.ChannelGroups[0].Channels,
                    v => v._channelLabelsControl.ItemsSource
                )
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    vm => vm.IsProcessorRunning,
                    v => v.IsEnabled,
                    vv => !vv
                )
                .DisposeWith(disposables);

            // ReactiveUI's bool-to-Visibility conversion shows the cover while the processor runs
            // and collapses it otherwise.
            this.OneWayBind(
                    ViewModel,
                    vm => vm.IsProcessorRunning,
                    v => v._coverEverythingBorder.Visibility
                )
                .DisposeWith(disposables);

            this.Bind(
                    ViewModel,
                    vm => vm.Configuration.Name,
                    v => v._nameTextBox.Text
                )
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel,
                    vm => vm.Configuration,
                    v => v._propertyGrid.Configuration
                )
                .DisposeWith(disposables);

            // InvokeCommand executes only while the command can execute, so clicks are ignored
            // otherwise.
            _addChannelMaskButton.Events().Click.Select(_ => Unit.Default)
                .InvokeCommand(this, x => x.ViewModel!.AddChannelMaskCommand)
                .DisposeWith(disposables);
        });
    }

    /// <summary>
    /// WPF has already toggled IsChecked when this runs; the new state is passed on, and the box
    /// then shows what the view model returns, so a refused change reverts it.
    /// </summary>
    private void _includeSumChannelsCheckBox_OnClick(object sender, RoutedEventArgs e)
    {
        _includeSumChannelsCheckBox.IsChecked = ViewModel.NotNull()
            .SetSumChannelsIncluded(_includeSumChannelsCheckBox.IsChecked == true);
    }

    private void OnChannelMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => SetChannelHighlight(sender, true);

    private void OnChannelMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => SetChannelHighlight(sender, false);

    private void SetChannelHighlight(object sender, bool isHighlighted)
    {
        // The sender is the item container inside a mask's channel list; the matching group entry
        // is the one whose MeasurementChannel equals this item's Channel.
        if (sender is not FrameworkElement { DataContext: SelectableMeasurementChannel vm }) return;

        foreach (var group in ViewModel.NotNull().ChannelGroups)
        {
            var channel = group.Channels.FirstOrDefault(x => x.MeasurementChannel == vm.Channel);
            if (channel is not null)
            {
                channel.IsHighlighted = isHighlighted;
                // Stops at the first match, so only one group entry is highlighted.
                return;
            }
        }
    }
}
