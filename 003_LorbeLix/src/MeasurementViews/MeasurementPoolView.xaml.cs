/*
 * Lists the measurements in the pool, offers a filter box with autocomplete for finding and
 * picking one, and shows the selected measurement's configuration panel. The static constructor
 * registers a main-window command that shows the pool's dock item and focuses the filter box of
 * the current view. The instance constructor wires up the filter box and mouse-wheel forwarding
 * first. On activation it binds view-model properties to the controls, and the bindings are
 * disposed on deactivation. A change of DrawAttention makes the configuration panel's border
 * blink.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Utilities;
using Syncfusion.Windows.Controls.Input;
using Application = System.Windows.Application;
using Point = System.Windows.Point;

namespace LorbeLix.MeasurementViews;

/// <summary>
///     Interaction logic for MeasurementPoolView.xaml. This view displays all measurements that are currently available in
///     the measurement pool. Additionally, it lets you open the configuration view of a certain measurement from the pool.
/// </summary>
public partial class MeasurementPoolView : ReactiveUserControl<MeasurementPoolViewModel>
{
    #region Static Methods

    /// <summary>
    /// Runs once, before the first view is created, so Application.Current.MainWindow must already
    /// exist at that point.
    /// </summary>
    static MeasurementPoolView()
    {
        Application.Current.MainWindow.CommandBindings.Add(DockingCommands.OpenQuickMeasurementWindow, () =>
        {
            DockingHelperService.Instance.RestoreSidePanel();
            DockingHelperService.Instance.ActivateMeasurementPoolDockItem();
            DockingHelperService.Instance.TryGetMeasurementPoolView()?._addMeasurementFilter.Focus();
        });
    }

    #endregion

    #region Private Fields

    /// <summary>
    /// Holds the filter box of the most recently constructed view, so that the next view can
    /// dispose it.
    /// </summary>
    private static SfTextBoxExt? _previousAddMeasurementFilter;

    #endregion

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="MeasurementPoolView" /> class.
    /// </summary>
    public MeasurementPoolView()
    {
        InitializeComponent();

        // Disposes the previous view's filter box before this view's box takes its place.
        _previousAddMeasurementFilter?.Dispose();
        _previousAddMeasurementFilter = _addMeasurementFilter;

        _openCreatorButton.Command = GeneralCommands.OpenCreatorWizard;

        // Losing focus or pressing Escape clears the search text.
        _addMeasurementFilter.LostFocus += (_, _) => _addMeasurementFilter.Clear();
        _addMeasurementFilter.KeyUp += (_, e) =>
        {
            if (e.Key is Key.Escape) _addMeasurementFilter.Clear();
        };

        // An item matches when the search text occurs anywhere in its configuration name or its
        // API name, ignoring case; for example "volt" matches "Voltage". Items that are not
        // IMeasurement are reported through Checker and never match.
        _addMeasurementFilter.Filter = (search, item) =>
        {
            if (item is not IMeasurement measurement)
            {
                Checker.ShouldNotBeHere();
                return false;
            }

            return measurement.Configuration.Name.Contains(search, StringComparison.InvariantCultureIgnoreCase) ||
                   measurement.Description.ApiName.Contains(search, StringComparison.InvariantCultureIgnoreCase);
        };

        _measurementItemsControl.PreviewMouseWheel += OnItemsControlPreviewMouseWheel;
        _configurationView.PreviewMouseWheel += OnItemsControlPreviewMouseWheel;

        this.WhenActivated(disposables =>
        {
            // Sets the DataContext so that bindings declared in XAML resolve against the view
            // model.
            DataContext = ViewModel;
            this.OneWayBind(ViewModel, vm => vm.ListCollectionView, v => v._measurementItemsControl.ItemsSource)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ConfigurationViewModel, v => v._configurationView.ViewModel)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.MeasurementMiniViewModel, v => v._measurementItemsControl.SelectedItem)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.FilterText, v => v._addMeasurementFilter.Text)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.MeasurementList, v => v._addMeasurementFilter.AutoCompleteSource)
                .DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedMeasurement, v => v._addMeasurementFilter.SelectedItem)
                .DisposeWith(disposables);
            // WhenAnyValue also emits the current value, so a blink starts on activation as well
            // as on each later change.
            this.WhenAnyValue(v => v.ViewModel!.DrawAttention).Subscribe(_ => Animate())
                .DisposeWith(disposables);
        });
    }

    #endregion

    #region Private Methods

    private void Animate()
    {
        // The timer ticks every 75 ms and toggles the border between the accent brush and
        // transparent. The counter is post-incremented, so ticks 1 to 11 return early and tick 12
        // stops the timer. That gives six accent flashes in about 900 ms, after which the border
        // is left transparent.
        var timer = new DispatcherTimer(DispatcherPriority.Send);
        var blink = true;
        var blinkCounter = 0;
        timer.Interval = TimeSpan.FromMilliseconds(75);

        timer.Tick += (_, _) =>
        {
            _configurationPanel.BorderBrush = blink ? (Brush)Application.Current.Resources["LighterAccent"] : Brushes.Transparent;
            blink = !blink;
            if (blinkCounter++ < 11) return;
            timer.Stop();
            _configurationPanel.BorderThickness = new Thickness(1);
            _configurationPanel.BorderBrush = Brushes.Transparent;
        };

        timer.Start();
    }

    private void OnItemsControlPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A negative Delta means the wheel turned toward the user, so the outer viewer scrolls
        // down one line.
        if (e.Delta < 0)
            _mainScrollViewer.LineDown();
        else
            _mainScrollViewer.LineUp();
    }

    #endregion
}
