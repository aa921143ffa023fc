/*
 * A compact view for one measurement. Each time it is activated, it binds the measurement name,
 * the open-state colour, the start/stop visibility and four buttons to MeasurementMiniViewModel
 * commands. All those bindings go into the activation's disposables, so they are released on
 * deactivation. A separate click handler opens the context menu from the more-actions button.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ReactiveUI;
using LorbeLix.Widgets;

namespace LorbeLix.MeasurementViews;

public partial class MeasurementMiniView : ReactiveUserControl<MeasurementMiniViewModel>
{
    public MeasurementMiniView()
    {
        InitializeComponent();
        // Transparent rather than a null background makes the whole grid area receive mouse hits,
        // not just its children.
        _grid.Background = Brushes.Transparent;

        this.WhenActivated(disposables =>
        {
            // Setting DataContext too lets plain XAML bindings resolve against the same view model
            // the typed bindings use.
            DataContext = ViewModel;

            this.OneWayBind(ViewModel, vm => vm.Measurement.Configuration.Name, v => v._measurementNameLabel.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, vm => vm.Measurement.Configuration.IsOpen,
                    v => v._toggleMeasurementButton.Foreground,
                    isOpen => isOpen ? ThemeHelper.PrimaryAccentForeground : Brushes.Gray)
                .DisposeWith(disposables);

            // Start and stop swap places: the inverse hint hides start while running, and the
            // default mapping below shows stop only while running.
            this.OneWayBind(ViewModel, vm => vm.MeasurementIsRunning, v => v._startButton.Visibility,
                    BooleanToVisibilityHint.Inverse)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.MeasurementIsRunning, v => v._stopButton.Visibility)
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.StartMeasurementCommand, v => v._startButton).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.StopMeasurementCommand, v => v._stopButton).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.RestartMeasurementCommand, v => v._restartButton)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ToggleMeasurementCommand, v => v._toggleMeasurementButton)
                .DisposeWith(disposables);

            _moreActionsButton.Click += (_, _) =>
            {
                // The placement target is set before opening so the menu is positioned against the
                // layout grid rather than the clicked button.
                _contextMenu.PlacementTarget = _layoutGrid;
                _contextMenu.IsOpen = true;
            };
        });
    }
}
