/*
 * Wires the compact channel row to its view model each time the control is activated. Each binding
 * pushes one view-model value into one named element, and all of them are released together when
 * the view deactivates.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using ReactiveUI;

namespace LorbeLix.ChannelViews
{
    /// <summary>
    /// Code behind for <see cref="LorbeLix.ChannelViews.ChannelMiniView"/>
    /// </summary>
    public partial class ChannelMiniView
    {
        /// <summary>
        /// Creates an instance of <see cref="LorbeLix.ChannelViews.ChannelMiniView"/>
        /// </summary>
        public ChannelMiniView()
        {
            InitializeComponent();
            this.WhenActivated(disposables =>
            {
                // Sets the DataContext to the view model so any bindings declared in XAML see the
                // same object as the typed bindings below.
                DataContext = ViewModel;
                
                // A required channel cannot be removed, so its remove button is collapsed.
                // Optional channels show it.
                this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.IsRequired, v => v._removeButton.Visibility, vv => vv ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposables);
                
                this.OneWayBind(ViewModel, vm => vm.ChannelSelectorViewModel, v => v._channelSelector.ViewModel)
                    .DisposeWith(disposables);
                
                // Uses the default bool-to-visibility conversion, so the checkbox is visible only
                // when the channel can be unused.
                this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.CanBeUnused, v => v._isUnusedCheckbox.Visibility)
                    .DisposeWith(disposables);
                
                // Driven by the same flag as the checkbox but inverted, so exactly one of the two
                // is visible. For example, CanBeUnused false collapses the checkbox and shows the
                // ellipse.
                this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.CanBeUnused, v => v._isAlwaysUsedEllipse.Visibility, BooleanToVisibilityHint.Inverse)
                    .DisposeWith(disposables);
                
                this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.ChannelLabel, v => v._channelTextBlock.Text)
                    .DisposeWith(disposables);

                // The marker polygon is visible only while IsHighlighted is true.
                this.OneWayBind(ViewModel, vm => vm.IsHighlighted, v => v._isHighlightedPolygon.Visibility)
                    .DisposeWith(disposables);
            });
        }
    }
}
