/*
 * Shows the home tab's device details or inputs grid, chosen by a toggle bound two-way to the view
 * model's page kind. A shared static set of initialized instances lets only the first Loaded event
 * after initialization through to activation.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;

using ReactiveUI;

using LorbeLix.Foundation;
using LorbeLix.ViewModels;

namespace LorbeLix;
public partial class HomeTabView {
    private static readonly HashSet<object> _toBeActivatedViews = [];

    public HomeTabView() {
        // Subscribed before InitializeComponent because that call raises Initialized for a
        // XAML-loaded control.
        this.Initialized += (_, _) => _toBeActivatedViews.Add(this);
        this.InitializeComponent();

        this.WhenActivated(disposables => {
            Checker.MustBe(++_beenHereCounter == 1);

            this.OneWayBind(this.ViewModel, vm => vm.CanChangeHomePageKind, v => v._showDetails.Visibility)
                .DisposeWith(disposables);

            // The toggle is on only for InputsGrid; turning it off always writes DevicePicture,
            // whatever kind was set before.
            this.Bind(this.ViewModel, vm => vm.HomePageKind, v => v._showDetails.IsOn, homePageKind => homePageKind == Utilities.ProfileManagement.HomePageKind.InputsGrid, isOn => isOn ? Utilities.ProfileManagement.HomePageKind.InputsGrid : Utilities.ProfileManagement.HomePageKind.DevicePicture)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.DeviceDetails, v => v._deviceDetailsView.ViewModel)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.GridDetails, v => v._deviceGridView.ViewModel)
                .DisposeWith(disposables);
        });
    }

    private int _beenHereCounter;

    static HomeTabView() {
        // Workaround for issue: "A DataTemplate can only be used hosted in an ItemsControl".
        EventManager.RegisterClassHandler(typeof(HomeTabView), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) => {
            // Removal succeeds once per initialized instance, so every later Loaded is marked
            // handled and skips handlers that ignore handled events.
            if(!_toBeActivatedViews.Remove(s)) {
                e.Handled = true;
            }
        }));
    }
}
