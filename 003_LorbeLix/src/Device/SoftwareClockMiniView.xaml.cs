/*
 * Shows a compact software clock panel bound to a view model from the Splat locator. While the
 * view is active, its bindings toggle indicators by the clock state and show the status in
 * lowercase parentheses. They also drive a busy indicator and hand sub view models to the clock
 * and synchronization channel selectors. All bindings are disposed when the view deactivates.
 */
using System.Reactive.Disposables;
using System.Windows;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Instruments;

namespace LorbeLix.Device;

public partial class SoftwareClockMiniView : ReactiveUserControl<SoftwareClockViewModel>
{
    /// <summary>
    /// InnerPadding is registered without metadata, so it starts at the default Thickness.
    /// </summary>
    public static readonly DependencyProperty InnerPaddingProperty = DependencyProperty.Register(
        nameof(InnerPadding), typeof(Thickness), typeof(SoftwareClockMiniView));

    public Thickness InnerPadding
    {
        get => (Thickness)GetValue(InnerPaddingProperty);
        set => SetValue(InnerPaddingProperty, value);
    }

    public SoftwareClockMiniView()
    {
        InitializeComponent();

        ViewModel = Locator.Current.GetService<SoftwareClockViewModel>();

        // DataContext is set as well, so XAML bindings see the same view model as the code
        // bindings.
        DataContext = ViewModel;

        this.WhenActivated(disposables =>
        {
            this.OneWayBind(ViewModel, vm => vm.IsClockOn,
                    v => v._softwareClockIsOn.Visibility)
                .DisposeWith(disposables);
            // The off indicator uses the inverse mapping of the same flag, so one of the two
            // indicators shows at a time.
            this.OneWayBind(ViewModel, vm => vm.IsClockOn,
                    v => v._softwareClockIsOff.Visibility,
                    BooleanToVisibilityHint.Inverse)
                .DisposeWith(disposables);
            // The status description is lowercased and wrapped in parentheses.
            this.OneWayBind(ViewModel, vm => vm.SoftwareClockStatus,
                    v => v._softwareClockStatusTextBlock.Text,
                    status => $"({status.GetDescription().ToLower()})")
                .DisposeWith(disposables);
            // Hidden rather than Collapsed keeps the text block's space while the status is None,
            // so the layout does not shift.
            this.OneWayBind(ViewModel, vm => vm.SoftwareClockStatus,
                    v => v._softwareClockStatusTextBlock.Visibility,
                    status => status == SoftwareClockStatus.None ? Visibility.Hidden : Visibility.Visible)
                .DisposeWith(disposables);
            // Unlike the others, this binding is two-way, so the busy indicator can write IsBusy
            // back.
            this.Bind(ViewModel, vm => vm.IsBusy,
                    v => v._busyIndicator.IsBusy)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ClockChannelSelectorViewModel,
                    v => v._clockChannelSelector.ViewModel)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.SynchronizationSelectorViewModel,
                    v => v._synchronizationChannelSelector.ViewModel)
                .DisposeWith(disposables);
            // The selector shows only when a synchronization channel is selected, and the
            // not-selected element shows otherwise.
            this.OneWayBind(ViewModel, vm => vm.SynchronizationSelectorViewModel.IsChannelSelected,
                    v => v._synchronizationChannelSelector.Visibility)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.SynchronizationSelectorViewModel.IsChannelSelected,
                    v => v._synchronizationChannelNotSelected.Visibility,
                    BooleanToVisibilityHint.Inverse)
                .DisposeWith(disposables);
        });
    }
}
