/*
 * Code-behind for the channel pool view. When the view activates, it binds the view model's filter
 * text, channel list, selection, measurement list and selected channel details to the controls.
 * Every binding and button subscription is disposed when the view deactivates. Next and previous
 * buttons move the list selection with wrap-around and set the slide direction of the channel
 * control.
 */
using ReactiveUI;
using ReactiveMarbles.ObservableEvents;
using System.Reactive.Disposables;
using System.Windows.Controls.Primitives;

using LorbeLix.Measurements.Base;
using System.Windows.Data;

namespace LorbeLix.ChannelViews;

/// <summary>
/// Interaction logic for ChannelPoolView.xaml
/// </summary>
public partial class ChannelPoolView
{
    public ChannelPoolView()
    {
        InitializeComponent();
        this.WhenActivated(disposables => 
        {
            // Setting DataContext lets bindings declared in XAML resolve against the same view
            // model that the code bindings use.
            DataContext = ViewModel;
            this.Bind(ViewModel,
                       vm => vm.FilterText,
                       v => v._channelFilter.Text).DisposeWith(disposables);

            this.OneWayBind(ViewModel, 
                            vm => vm.ListCollectionView, 
                            v => v._channelsListBox.ItemsSource)
                            .DisposeWith(disposables);

            this.Bind(ViewModel,
                      vm => vm.SelectedChannel,
                      v => v._channelsListBox.SelectedItem)
                      .DisposeWith(disposables);

            this.OneWayBind(ViewModel,
                            vm => vm.ViewModel,
                            v => v._channelControl.ViewModel)
                            .DisposeWith(disposables);

            // The binding follows the whole SelectedChannel.DisplayName chain, so the text updates
            // when a different channel is selected, not only when the name changes.
            this.Bind(ViewModel,
                                  vm => vm.SelectedChannel.DisplayName,
                                  v => v._selectedObjectTextBlock.Text)
                                  .DisposeWith(disposables);


            this.OneWayBind(ViewModel,
                            vm => vm.MeasurementList,
                            v => v._channelFilter.AutoCompleteSource)
                             .DisposeWith(disposables);

            this.Bind(ViewModel, 
                      vm => vm.SelectedMeasurement, 
                      v => v._channelFilter.SelectedItem)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                      vm => vm.SelectedMeasurement,
                      v => v._channelFilter.SelectedItem)
                .DisposeWith(disposables);

            // The number gets a trailing separator; for example, 3 is shown as "3: ".
            this.OneWayBind(ViewModel,
                            vm => vm.SelectedChannel.SourceChannelNumber,
                            v => v._channelNummerTextBlock.Text, vv => string.Format($"{vv}: "))
            .DisposeWith(disposables);

            _navigateNextButton.Events().Click.Subscribe( _ =>
            {
                // The direction is set before the selection changes, so it is already in place
                // when the new selection reaches the channel control.
                _channelControl.Direction = TransitioningContentControl.TransitionDirection.Left;
                // Wraps around: with 5 items, Next at index 4 goes back to 0.
                if (_channelsListBox.SelectedIndex < _channelsListBox.Items.Count - 1)
                {
                    _channelsListBox.SelectedIndex++;
                }
                else
                {
                    _channelsListBox.SelectedIndex = 0;
                }
            }).DisposeWith(disposables);

            _navigatePreviousButton.Events().Click.Subscribe(_ =>
            {
                _channelControl.Direction = TransitioningContentControl.TransitionDirection.Right;
                // Wraps backwards: with 5 items, Previous at index 0 jumps to 4. On an empty list,
                // Count - 1 is -1, which clears the selection.
                if(_channelsListBox.SelectedIndex > 0)
                {
                    _channelsListBox.SelectedIndex--;
                }
                else
                {
                    _channelsListBox.SelectedIndex = _channelsListBox.Items.Count - 1;
                }
            }).DisposeWith(disposables);
        });
        // Assigned once in the constructor, outside activation, so it stays in place across
        // activations and is not part of the disposed bindings.
        _channelsListBox.ItemTemplateSelector = new TemplateSelector();
    }
}
