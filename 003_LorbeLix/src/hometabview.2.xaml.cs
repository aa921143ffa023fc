/*
 * Code-behind for the home tab view that, once the view is activated, binds the view model's
 * detail flags and two child view models to controls. A static Loaded class handler and the shared
 * _toBeActivatedViews set work together so that only each instance's first Loaded passes. The
 * constructor adds the instance on Initialized, and the handler removes it on Loaded and marks
 * every later Loaded as handled. _beenHereCounter, checked with Checker.MustBe, asserts that the
 * activation block runs only once per instance.
 */
using LorbeLix.ViewModels;
using ReactiveUI;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static System.Windows.PresentationSource;
using System.Reactive.Disposables.Fluent;
using LorbeLix.Foundation;

namespace LorbeLix
{
    /// <summary>
    /// Interaktionslogik für HomeTabView.xaml
    /// </summary>
    public partial class HomeTabView : ReactiveUserControl<HomeTabViewModel>
    {
        /// <summary>
        /// Shared by all instances; it holds views that are initialized but have not yet seen a
        /// Loaded event.
        /// </summary>
        private static readonly HashSet<object> _toBeActivatedViews = [];
        static HomeTabView()
        {
            // Class handlers run before instance handlers, so setting Handled here hides repeated
            // Loaded events from handlers that were registered without handledEventsToo.
            EventManager.RegisterClassHandler(
                typeof(HomeTabView),
                LoadedEvent,
                new RoutedEventHandler(
                    (s, e) =>
                    {
                        // Seems that Loaded can happen more than one.
                        // Therefore, the Collection checks when it occurred the first time.
                        if (!_toBeActivatedViews.Remove(s))
                        {
                            // Remove returns false once the entry is gone. The first Loaded
                            // removes the view and passes, and a second Loaded finds nothing and
                            // is marked handled.
                            e.Handled = true;
                        }
                    }));
        }

        // StuckFactory: Elements must only be added once to the Visual Tree.
        private int _beenHereCounter;

        public HomeTabView()
        {
            // Subscribed before InitializeComponent, so the handler is already in place when
            // initialization completes.
            Initialized += (_,_) => _toBeActivatedViews.Add(this);

            InitializeComponent();

            this.WhenActivated(
                disposables =>
                {
                    // Pre-increment: the first activation yields 1 and passes, while any later
                    // activation yields 2 or more and fails the check.
                    Checker.MustBe(++_beenHereCounter == 1);

                    // UseHidden turns false into Hidden, so the toggle keeps its layout space.
                    this
                        .OneWayBind(
                            ViewModel,
                            vm => vm.DetailedViewOnly,
                            v => v._showDetails.Visibility,
                            BooleanToVisibilityHint.UseHidden)
                        .DisposeWith(disposables);

                    // Two-way binding, so toggling IsOn updates IsDetailedView and the reverse.
                    this
                        .Bind(
                            ViewModel,
                            vm => vm.IsDetailedView,
                            v => v._showDetails.IsOn)
                        .DisposeWith(disposables);

                    // DisposeWith ties each binding to this activation's disposables, so the
                    // binding is removed when the view deactivates.
                    this
                        .OneWayBind(
                            ViewModel,
                            vm => vm.DeviceDetails,
                            v => v._deviceDetailsView.ViewModel)
                        .DisposeWith(disposables);

                    this
                        .OneWayBind(
                            ViewModel,
                            vm => vm.GridDetails,
                            v => v._deviceGridView.ViewModel)
                        .DisposeWith(disposables);
                });
        }
    }
}
