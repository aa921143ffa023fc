/*
 * Shows a measurement on two SciChart surfaces, a main chart and a monitor chart, and wires them
 * to the view model through ReactiveUI. On first activation it picks a chart populator that
 * matches the measurement's runtime type. After that, each new data frame goes to that populator
 * while both surfaces have their updates suspended. Each activation also applies the hardware
 * acceleration and render priority settings, and builds an axis limits controller whose batched
 * refresh signals become ZoomToLimits commands. Toolbar handlers cover zooming to extents or to
 * configured limits, equal units per pixel on both axes, legend placement, and a marker mode that
 * adds vertical lines on click.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Syncfusion.Windows.Controls.Input;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.ChartData;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using SciChart.Drawing.Common;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Widgets.Charting;
using Charts;
using RenderPriority = SciChart.Charting.Visuals.RenderPriority;

namespace LorbeLix.Widgets.Charting;

public sealed partial class ChartsView : IDisposable
{
  private static readonly ILogger _logger = Context.Logger;
  private static readonly IHomeCaller _homeCaller = Context.HomeCaller;

  /// <summary>
  /// Bound to ExecuteChangeLegendPositionCommand in the constructor. The command parameter must be
  /// a CornerPosition.
  /// </summary>
  public static RoutedCommand ChangeLegendPositionCommand { get; } = new RoutedCommand("ChangeLegendPosition", typeof(ChartsView));

  /// <summary>
  /// Static, so it is shared by every ChartsView instance: only the first activation in the process
  /// logs the rendering type.
  /// </summary>
  private static bool _renderingTypeReported = false;

    /// <summary>
    /// The three marker-mode handlers are kept in fields so that Deregister can unsubscribe the
    /// same delegate instances it subscribed.
    /// </summary>
    private MouseButtonEventHandler _mouseClick;

    private MouseButtonEventHandler _rightButtonClick;

    private KeyEventHandler _escKeyUp;

    /// <summary>
    /// Holds the cursor for the current mode, either Pen in marker mode or Arrow. The mouse
    /// handlers reapply it when the pointer re-enters the chart.
    /// </summary>
    private Cursor _chartCursor = Cursors.Arrow;

    private IChartPopulator _chartPopulator;

    /// <summary>
    /// Built anew on every activation and disposed with that activation's subscriptions.
    /// </summary>
    private Charts.AxisLimitsController _axisLimitsController;
    /// <summary>
    /// Guards InitializeChart so that the populator and the logarithmic button handlers are set up
    /// only once, even if the view is activated several times.
    /// </summary>
    private bool _isChartInitialized;
    private bool _hardwareAccelerationWarningShown;

    public ChartsView()
    {
      InitializeComponent();

      this.WhenActivated(disposables =>
      {
        if (!_isChartInitialized)
        {
          InitializeChart();

          _isChartInitialized = true;
        }

        // Reapplies the checkbox state on every activation, because
        // OnVisualXcelleratorCheckedChanged ignores changes made before the view is loaded.
        SetVisualExcelleratorIsEnabled(_visualXcellerator.IsChecked.GetValueOrDefault());

        this
          .WhenAnyValue(v => v.ViewModel!.ChartSettings.AllowSilentFallbackToSoftwareRendering)
          .Subscribe(allowFallback =>
          {
            try
            {
              VisualXcceleratorEngine.SetDowngradeWithoutException(_mainChart, allowFallback);
              VisualXcceleratorEngine.SetDowngradeWithoutException(_monitorChart, allowFallback);
            }
            catch (Exception ex)
            {
              _logger.LogTrace(
                "Exception in VisualXcceleratorEngine.SetDowngradeWithoutException: {ExceptionType}: {ExceptionMessage}",
                ex.GetType(),
                ex.Message);

              // A failure to set the downgrade flag is only shown to the user when silent fallback
              // is turned off. Otherwise it is just logged.
              if (!allowFallback)
              {
                ShowHardwareAccelerationWarning();
              }
            }
          })
          .DisposeWith(disposables);

        this
          .WhenAnyValue(v => v.ViewModel!.ChartSettings.RenderPriority)
          .Subscribe(renderPriority =>
          {
            RenderPriority sciChartRenderPriority = FfToScRenderPriority(renderPriority);
            _mainChart.RenderPriority = sciChartRenderPriority;
            _monitorChart.RenderPriority = sciChartRenderPriority;
          })
          .DisposeWith(disposables);

        ReportRenderingTypeOnce();

        // The axes are passed as observables of the surface's axis properties, so the controller
        // keeps following them if an axis object is replaced.
        _axisLimitsController = new Charts.AxisLimitsController(
          Measurement.Configuration.AxesLimits,
          _yMaxLimiter,
          _yMinLimiter,
          _xMaxLimiter,
          _xMinLimiter,
          _mainChart.ObserveDependencyProperty<NumericAxis>(SciChartSurface.YAxisProperty),
          _mainChart.ObserveDependencyProperty<NumericAxis>(SciChartSurface.XAxisProperty))
          .DisposeWith(disposables);

        // Zoom to extents icon
        _axisLimitsController
          .WhenAnyValue(x => x.ZoomExtentsTo)
          .Select(zoom =>
          {
            // Any ZoomToBehavior value outside these three cases throws, both here and in the
            // tooltip mapping below.
            return zoom switch
            {
              ZoomToBehavior.Normal => "ZoomExtentsNormal",
              ZoomToBehavior.Limits => "ZoomExtentsToLimits",
              ZoomToBehavior.ClearLimits => "ZoomExtentsClearLimits",
              _ => throw Checker.NewWrongPlaceException(),
            };
          })
          .Select(iconKey => (DrawingBrush)FindResource(iconKey))
          .BindTo(this, x => x._ZoomExtentsIcon.Fill)
          .DisposeWith(disposables);

        _axisLimitsController
          .WhenAnyValue(x => x.ZoomExtentsTo)
          .Select(zoom =>
          {
            return zoom switch
            {
              ZoomToBehavior.Normal => "Zoom to Extents",
              ZoomToBehavior.Limits => "Zoom to Limits",
              ZoomToBehavior.ClearLimits => "Clear Limits and zoom to Extents",
              _ => throw Checker.NewWrongPlaceException(),
            };
          })
          .BindTo(this, x => x._ZoomExtentsButton.ToolTip)
          .DisposeWith(disposables);

        // SkipUntil drops refresh signals raised before the dispatcher reaches Loaded priority
        // after subscription. Buffer then closes a batch once the dispatcher is idle at that
        // priority after the last signal. For example, XMin and YMax signals raised in one burst
        // become a single batch that is OR-ed into XMin|YMax and trigger one zoom.
        _axisLimitsController
          .LimitsRefresh
          .SkipUntil(Observable.Return(Unit.Default, new DispatcherScheduler(Dispatcher, DispatcherPriority.Loaded)))
          .Buffer(_axisLimitsController.LimitsRefresh.Throttle(TimeSpan.Zero, new DispatcherScheduler(Dispatcher, DispatcherPriority.Loaded)))
          .Where(changes => changes.Any())
          .Subscribe(changes =>
          {
            var directions = changes.Aggregate(
              ZoomToExtentDirection.None,
              (agg, i) => agg | i);

            ChartCommands.ZoomToLimitsCommand.Execute(directions, this);
          })
          .DisposeWith(disposables);

        // when we get data, update the chartPopulator
        this
          .ObserveNewData(this.WhenAnyValue(x => x.ViewModel!.Measurement.CurrentData))
          .Subscribe(x => HandleNewDataFrame(x.Item1, x.Item2))
          .DisposeWith(disposables);

        // The view expects the measurement to stay fixed once activated, since the populator is
        // built only once for it. A change is treated as an unexpected state.
        this
          .ObservableForProperty(x => x.ViewModel!.Measurement)
          .Subscribe(_ =>
          {
            Checker.ShouldNotBeHere();
          })
          .DisposeWith(disposables);
      });
      // Attached outside WhenActivated, so these run once per instance rather than once per
      // activation.
      _legendModifier.LegendData.SeriesInfo.CollectionChanged += _legendModifier_SeriesInfoCollectionChanged;
      CommandBindings.Add(new CommandBinding(ChangeLegendPositionCommand, ExecuteChangeLegendPositionCommand));
    }

    /// <summary>
    /// Pairs each frame with a flag that is true for the first frame after subscribing and for the
    /// first frame after the measurement state becomes Running.
    /// </summary>
    private IObservable<(DataFrame, bool)> ObserveNewData(IObservable<DataFrame> source)
    {
      return Observable
        .Create(
          (IObserver<(DataFrame, bool)> observer) =>
          {
            // Starts as true, so the very first frame is treated as a restart. It is set back to
            // false right after each frame is forwarded.
            var measurementRestarted = true;

            var measurementRestartedSub = this
              .WhenAnyValue(x => x.ViewModel!.Measurement.State)
              .Where(state => state == MeasurementState.Running)
              .Subscribe(_ => measurementRestarted = true);

            var observableSub = source.Subscribe(
              d =>
              {
                observer.OnNext((d, measurementRestarted));
                measurementRestarted = false;
              },
              observer.OnError,
              observer.OnCompleted);

            // Frames that arrive while the view is hidden are dropped. When the view is shown
            // again, CombineLatest re-emits the latest pair, and DistinctUntilChanged suppresses
            // it if it equals the pair already forwarded.
            return new CompositeDisposable(measurementRestartedSub, observableSub);
          }
        )
        .CombineLatest(this.WhenAnyValue(v => v.IsVisible), (data, isVisible) => (data, isVisible))
        .Where(t => t.isVisible)
        .Select(t => t.data)
        .DistinctUntilChanged();
    }

    private void ReportRenderingTypeOnce()
    {
      if (_renderingTypeReported)
      {
        return;
      }

      // Compares the runtime type names of the two render surfaces. Only when they differ is a
      // notification also sent through the home caller.
      string mainChartRendering = _mainChart.RenderSurface.GetType().Name;
      string monitorChartRendering = _monitorChart.RenderSurface.GetType().Name;

      if (mainChartRendering == monitorChartRendering)
      {
        if (mainChartRendering == "VisualXcceleratorRenderSurface")
        {
          _logger.LogTrace("Rendering by DirectX");
        }
        else
        {
          _logger.LogTrace("Rendering by {name}", mainChartRendering);
        }
      }
      else
      {
        string message = "Rendering by " + mainChartRendering + ", " + monitorChartRendering;

        _logger.LogTrace("Interesting. {message}", message);
        _homeCaller.TrySendNotification(message);
      }

      _renderingTypeReported = true;
    }

    /// <summary>
    /// Must run after ViewModel is set, because Measurement reads through it. The feature matrix,
    /// keyed by the measurement's runtime type, decides which toolbar buttons are shown.
    /// </summary>
    private void InitializeChart()
    {
      _isXAxisLogarithmicButton.Visibility = ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.XLogarithmic)
        ? Visibility.Visible
        : Visibility.Collapsed;

      _isYAxisLogarithmicButton.Visibility = ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.YLogarithmic)
        ? Visibility.Visible
        : Visibility.Collapsed;

      _fixedRatioButton.Visibility = ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.FixedRatio)
        ? Visibility.Visible
        : Visibility.Collapsed;

      (_chartPopulator as IDisposable)?.Dispose();

      // The first case matching the measurement's runtime type wins. A measurement type with no
      // case throws, so each new measurement type needs an entry here.
      _chartPopulator = Measurement switch
      {
        CorrelationMeasurement correlationMeasurement => new CorrelationChartPopulator(_mainChart, _monitorChart, correlationMeasurement),
        CounterMeasurement counterMeasurement => new CounterChartPopulator(_mainChart, counterMeasurement),
        CountrateMeasurement countrateMeasurement => new CountrateChartPopulator(_mainChart, countrateMeasurement),
        HistogramMeasurement histogramMeasurement => new HistogramChartPopulator(_mainChart, _monitorChart, histogramMeasurement),
        Histogram2DMeasurement => new Histogram2DChartPopulator(_mainChart, _monitorChart, ViewModel.NotNull().ChartSettings, _heatMapLegend, _heatMapBorder, Measurement),
        FrequencyStabilityMeasurement frequencyStabilityMeasurement => new FrequencyStabilityChartPopulator(_mainChart, _monitorChart, frequencyStabilityMeasurement),
        ScopeMeasurement scopeMeasurement => new ScopeChartPopulator(_mainChart, _monitorChart, scopeMeasurement),
        CountBetweenMarkersMeasurement => new CountBetweenMarkersChartPopulator(_mainChart, _monitorChart, Measurement),
        HistogramLogBinsMeasurement histogramMeasurement => new HistogramLogBinsChartPopulator(_mainChart, _monitorChart, histogramMeasurement),
        TimeDifferencesMeasurement => new TimeDifferencesChartPopulator(_mainChart, _monitorChart, ViewModel.NotNull().ChartSettings, _heatMapLegend, _heatMapBorder, Measurement),
        FileWriterMeasurement fileWriter => new FileWriterChartPopulator(_mainChart, fileWriter),
        PulsePerSecondMonitorMeasurement => new PulsePerSecondMonitorPopulator(_mainChart, Measurement),
        FrequencyCounterMeasurement frequencyCounter => new FrequencyCounterChartPopulator(_mainChart, frequencyCounter),
        PhaseNoiseMeasurement phaseNoiseMeasurement => new PhaseNoiseChartPopulator(_mainChart, _monitorChart, phaseNoiseMeasurement),
        StartStopMeasurement startStopMeasurement => new StartStopChartPopulator(_mainChart, _monitorChart, startStopMeasurement),
        _ => throw Checker.NewWrongPlaceException()
      };

      // Measurements without history foldback lose the splitter and subchart, and the subchart row
      // collapses to its content size.
      if (!ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.HistoryFoldback))
      {
        // Hide the controls
        _gridSplitter.Visibility = Visibility.Collapsed;
        _subchartGrid.Visibility = Visibility.Collapsed;
        _subchartRow.Height = GridLength.Auto;
      }

      _chartPopulator.SetupCharts();

      SetLegendState();

      // And initialize the logarithmic controls
      _isXAxisLogarithmicButton.IsChecked = Measurement.Configuration.IsXAxisLogarithmic;
      _isYAxisLogarithmicButton.IsChecked = Measurement.Configuration.IsYAxisLogarithmic;

      _isXAxisLogarithmicButton.Checked += (_, _) => Measurement.Configuration.IsXAxisLogarithmic = true;
      _isXAxisLogarithmicButton.Unchecked += (_, _) => Measurement.Configuration.IsXAxisLogarithmic = false;

      _isYAxisLogarithmicButton.Checked += (_, _) => Measurement.Configuration.IsYAxisLogarithmic = true;
      _isYAxisLogarithmicButton.Unchecked += (_, _) => Measurement.Configuration.IsYAxisLogarithmic = false;
    }

    /// <summary>
    /// A null frame clears both charts. Otherwise the main chart is updated, and the monitor chart
    /// is updated when the frame carries monitor data.
    /// </summary>
    private void HandleNewDataFrame(DataFrame? frame, bool measurementRestarted)
    {
      if (_chartPopulator == null)
      {
        Checker.ShouldNotBeHere();
        return;
      }


      // Both suspensions last until the method returns, so the charts redraw once after all series
      // updates instead of after each one.
      using var monitorChartSuspensionTracker = _monitorChart.SuspendUpdates();
      using var productChartSuspensionTracker = _mainChart.SuspendUpdates();

      if (frame is null)
      {
        _chartPopulator.ClearCharts();
      }
      else
      {
        _chartPopulator.UpdateMainChart(frame.MeasurementData);

        // Zooms to extents only on a restart and only if some series already has points, so an
        // empty first frame does not set the view range.
        if (frame.MeasurementData.Any(x => x.DataSeries.Count > 0) && measurementRestarted)
        {
          _mainChart.ZoomExtents();
        }

        if (frame.MonitorBackendData is not null)
        {
          _chartPopulator.UpdateMonitorChart(frame.MonitorBackendData);

          if (measurementRestarted)
          {
            // AutoRange.Once makes the monitor's X axis fit the new data a single time and then
            // keep any later user zoom.
            _monitorChart.XAxis.AutoRange = AutoRange.Once;
          }
        }
      }
    }

    public System.Windows.Controls.StackPanel ControlPanel => _controlPanel;

    public SciChartSurface SciChart => _mainChart;
    public Grid SubchartGrid => _subchartGrid;

    public Button AbortMeasurementButton => _abortMeasurementButton;

    /// <summary>
    /// Every configuration access in this class goes through here, so ViewModel must not be null
    /// when these handlers run.
    /// </summary>
    private IMeasurement Measurement => ViewModel.NotNull().Measurement;

    private void ZoomToExtentCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      if (sender is not IInputElement element)
      {
        Checker.ShouldNotBeHere();
        return;
      }

      // In ClearLimits mode all four limits are reset to NaN first. ZoomToLimits then treats NaN
      // as no limit and falls back to the visible range or a full auto range.
      if (_axisLimitsController.ZoomExtentsTo == ZoomToBehavior.ClearLimits)
      {
        Measurement.Configuration.AxesLimits.XMin = double.NaN;
        Measurement.Configuration.AxesLimits.XMax = double.NaN;
        Measurement.Configuration.AxesLimits.YMin = double.NaN;
        Measurement.Configuration.AxesLimits.YMax = double.NaN;
      }

      // Raised on the sending element so that the routed command reaches
      // ZoomToLimitsCommand_Executed.
      ChartCommands.ZoomToLimitsCommand.Execute(ZoomToExtentDirection.All, element);
    }

    private void ZoomToLimitsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      // Any zoom command first leaves marker mode.
      Deregister(sender, e);

      // A missing or non-direction parameter means all four directions. The controller's batched
      // refresh passes only the directions that changed.
      var dir = e.Parameter switch
      {
        ZoomToExtentDirection direction => direction,
        _ => ZoomToExtentDirection.All
      };

      // Each limit is passed on only if its direction flag is set. A null value tells ZoomToLimits
      // to leave that side alone.
      double? xMinToApply = dir.HasFlag(ZoomToExtentDirection.XMin)
        ? Measurement.Configuration.AxesLimits.XMin
        : null;

      double? xMaxToApply = dir.HasFlag(ZoomToExtentDirection.XMax)
        ? Measurement.Configuration.AxesLimits.XMax
        : null;

      double? yMinToApply = dir.HasFlag(ZoomToExtentDirection.YMin)
        ? Measurement.Configuration.AxesLimits.YMin
        : null;

      double? yMaxToApply = dir.HasFlag(ZoomToExtentDirection.YMax)
        ? Measurement.Configuration.AxesLimits.YMax
        : null;

      ZoomToLimits(_mainChart.YAxis, yMinToApply, yMaxToApply);
      ZoomToLimits(_mainChart.XAxis, xMinToApply, xMaxToApply);
    }

    /// <summary>
    /// With both limits present, the axis switches to a one-time auto range and only its GrowBy is
    /// recomputed. With one limit present, the axis zooms between that limit and the other end of
    /// the visible range.
    /// </summary>
    private static void ZoomToLimits(IAxis axis, double? limitMin, double? limitMax)
    {
      // With neither side requested, the axis is left untouched.
      if (!limitMax.HasValue && !limitMin.HasValue)
      {
        return;
      }

      if (limitMin.HasValue && limitMax.HasValue)
      {
        axis.AutoRange = AutoRange.Once;
      }

      // This also covers an axis that was already set to AutoRange.Once when only one limit is
      // given.
      if (axis.AutoRange == AutoRange.Once)
      {
        axis.GrowBy = Charts.AxisLimitsController.GetDefaultGrowBy(axis, limitMin, limitMax);
        return;
      }

      var visibleRange = axis.VisibleRange.AsDoubleRange();
      var coordinateCalculator = axis.GetCurrentCoordinateCalculator();

      // A NaN or infinite limit falls back to the current visible bound. For example, with a
      // visible range of 0..10, limitMin NaN and limitMax 8, the axis zooms to 0..8.
      double min = limitMin is double requestedMin && double.IsFinite(requestedMin)
        ? requestedMin
        : visibleRange.Min;

      double max = limitMax is double requestedMax && double.IsFinite(requestedMax)
        ? requestedMax
        : visibleRange.Max;

      // An inverted range is repaired from the data range. For example, with a visible range of
      // 0..10 and only limitMin 12, min=12 and max=10, so max becomes the data maximum.
      if (min >= max)
      {
        if (limitMin.HasValue)
        {
          max = axis.DataRange.AsDoubleRange().Max;
        }

        if (limitMax.HasValue)
        {
          min = axis.DataRange.AsDoubleRange().Min;
        }
      }

      // Zoom takes pixel coordinates, so both bounds are converted with the calculator captured
      // before any change, and the zoom is animated over 300 ms.
      axis.Zoom(coordinateCalculator.GetCoordinate(min), coordinateCalculator.GetCoordinate(max), TimeSpan.FromMilliseconds(300));
    }

    /// <summary>
    /// Makes one data unit span the same number of pixels on both axes. It does this by widening
    /// the axis that currently shows fewer units per pixel while keeping its minimum.
    /// </summary>
    private void _fixedRatioButton_Click(object sender, RoutedEventArgs e)
    {
      Deregister(sender, e);

      // How many units are represented by 1 screen pixel?
      var renderSurface = _mainChart.RenderSurface;
      if (renderSurface.ActualWidth <= 0 || renderSurface.ActualHeight <= 0)
      {
        Checker.ShouldNotBeHere();
        return;
      }

      var xVisibleRange = (DoubleRange)_mainChart.XAxis.VisibleRange;
      var yVisibleRange = (DoubleRange)_mainChart.YAxis.VisibleRange;

      var xUnitsPerPixel = xVisibleRange.Diff / renderSurface.ActualWidth;
      var yUnitsPerPixel = yVisibleRange.Diff / renderSurface.ActualHeight;

      // Zero or negative spans would make the ratios below divide by zero or flip the range, so
      // nothing changes in that case.
      if (xUnitsPerPixel <= 0 || yUnitsPerPixel <= 0)
      {
        Checker.ShouldNotBeHere();
        return;
      }

      // Auto ranging is switched off so the new visible range is not overwritten by the next data
      // update.
      _mainChart.XAxis.AutoRange = AutoRange.Never;
      _mainChart.YAxis.AutoRange = AutoRange.Never;

      // Example: X shows 0..100 on 500 px (0.2 units/px) and Y shows 0..10 on 200 px (0.05
      // units/px). Y is widened by 0.2/0.05=4 to 0..40, which is 0.2 units/px.
      if (xUnitsPerPixel < yUnitsPerPixel)
      {
        _mainChart.XAxis.VisibleRange = new DoubleRange(xVisibleRange.Min, xVisibleRange.Min + xVisibleRange.Diff * (yUnitsPerPixel / xUnitsPerPixel));
      }
      else
      {
        _mainChart.YAxis.VisibleRange = new DoubleRange(yVisibleRange.Min, yVisibleRange.Min + yVisibleRange.Diff * (xUnitsPerPixel / yUnitsPerPixel));
      }
    }

    /// <summary>
    /// Acts as a toggle, using the current cursor as the mode state: Pen means marker mode is on,
    /// so a second press leaves it.
    /// </summary>
    private void OnEditMarkerMode(object sender, RoutedEventArgs e)
    {
      if (_chartCursor == Cursors.Pen)
      {
        // The button was depressed, so we're disable marker mode.
        Deregister(sender, e);
        return;
      }

      // The button was pressed, so we're enabling marker mode.
      SetChartCursor(Cursors.Pen);

      _mouseClick = (_, arg) =>
      {
        var mousePoint = arg.GetPosition(_mainChart.GridLinesPanel);
        // A click inside the modifier surface while a line is selected is taken as a selection or
        // drag of that line, so no marker is added.
        if (markerModifier.IsPointWithinBounds(mousePoint, _mainChart.ModifierSurface))
        {
          if (markerModifier.VerticalLines.Any(annotation => annotation.IsSelected))
          {
            return;
          }
        }

        AddNewMarker(mousePoint);
      };

      _rightButtonClick = (_, _) => DeleteSelectedMarker();

      // Escape leaves marker mode and Delete removes the selected markers. Other keys are ignored.
      _escKeyUp = (s, arg) =>
      {
        if (arg.Key == System.Windows.Input.Key.Escape)
        {
          Deregister(s, arg);
        }
        if (arg.Key == System.Windows.Input.Key.Delete)
        {
          DeleteSelectedMarker();
        }
      };

      MouseLeftButtonUp += _mouseClick;
      MouseRightButtonUp += _rightButtonClick;
      KeyUp += _escKeyUp;
    }

    private void SetChartCursor(Cursor type)
    {
      // Sets both the remembered mode cursor and the cursor the chart currently shows.
      _chartCursor = _mainChart.Cursor = type;
    }

    private void AddNewMarker(Point mousePoint)
    {
      // The click position is turned into an X data value, so the marker stays at that value when
      // the axis zooms or pans.
      var annotation = new VerticalLineAnnotation
      {
        X1 = _mainChart.XAxis.GetDataValue(mousePoint.X),
        Style = (Style)Resources["markerStyle"].NotNull()
      };

      markerModifier.VerticalLines.Add(annotation);
    }

    private void DeleteSelectedMarker()
    {
      // The selected lines are copied into a list first, because removing from VerticalLines while
      // enumerating it would break the enumeration.
      foreach (var annotation in markerModifier.VerticalLines.Where(annotation => annotation.IsSelected).ToList())
      {
        _ = markerModifier.VerticalLines.Remove(annotation);
      }
    }

    /// <summary>
    /// Safe to call when marker mode was never entered, because each handler field is checked for
    /// null before unsubscribing. It also unchecks the marker button and restores the arrow cursor.
    /// </summary>
    private void Deregister(object sender, RoutedEventArgs e)
    {
      _AddMarkerButton.IsChecked = false;

      if (_mouseClick != null)
      {
        MouseLeftButtonUp -= _mouseClick;
      }

      if (_rightButtonClick != null)
      {
        MouseRightButtonUp -= _rightButtonClick;
      }

      if (_escKeyUp != null)
      {
        KeyUp -= _escKeyUp;
      }

      SetChartCursor(Cursors.Arrow);
    }

    private void sciChart_MouseEnter(object sender, MouseEventArgs e)
    {
      SetChartCursor(_chartCursor);
    }

    private void sciChart_MouseLeave(object sender, MouseEventArgs e)
    {
      // Only the displayed cursor is reset here. _chartCursor keeps the mode, so
      // sciChart_MouseEnter can restore the pen.
      _mainChart.Cursor = Cursors.Arrow;
    }

    private void LegendCheckBox_Checked(object sender, RoutedEventArgs e)
    {
      var checkBox = (CheckBox)sender;
      var series = (FastLineRenderableSeries)((SeriesInfo)checkBox.Tag).RenderableSeries;
      // An indeterminate (null) check state counts as visible. Only an explicit false hides the
      // series.
      series.IsVisible = checkBox.IsChecked != false;
    }

    private void OnVisualXcelleratorCheckedChanged(object sender, RoutedEventArgs e)
    {
      // The check box might get one change before the loaded event
      if (!IsLoaded)
      {
        return;
      }

      var checkBox = (CheckBox)sender;
      SetVisualExcelleratorIsEnabled(checkBox.IsChecked.GetValueOrDefault());
    }

    /// <summary>
    /// Any exception while switching hardware acceleration on either chart is logged and then shown
    /// through the warning below.
    /// </summary>
    private void SetVisualExcelleratorIsEnabled(bool isEnabled)
    {
      try
      {
        VisualXcceleratorEngine.SetIsEnabled(_mainChart, isEnabled);
        VisualXcceleratorEngine.SetIsEnabled(_monitorChart, isEnabled);
      }
      catch (Exception ex)
      {
        _logger.LogTrace("VisualXcceleratorEngine.SetIsEnabled, NOK: " + ex.Message);
        ShowHardwareAccelerationWarning();
      }
    }

    /// <summary>
    /// Shows a warning once to notify the user that hardware acceleration could not be enabled. Can be disabled in
    /// Application Settings.
    /// </summary>
    private void ShowHardwareAccelerationWarning()
    {
      if (!_hardwareAccelerationWarningShown)
      {
        _hardwareAccelerationWarningShown = true;

        MessagingInteractions.ShowASubtleNotification(
          "Could not enable hardware acceleration. You can disable this message in Application Settings.");
      }
    }

    /// <summary>
    /// High maps to SciChart's Immediate priority. An unknown value falls back to Normal.
    /// </summary>
    private static RenderPriority FfToScRenderPriority(Primitives.RenderPriority renderPriority)
    {
      switch (renderPriority)
      {
        case Primitives.RenderPriority.Low:
          return RenderPriority.Low;
        case Primitives.RenderPriority.Normal:
          return RenderPriority.Normal;
        case Primitives.RenderPriority.High:
          return RenderPriority.Immediate;
        default:
          Checker.ShouldNotBeHere();
          return RenderPriority.Normal;
      }
    }

    private void OnLegendContextMenuButtonClicked(object sender, RoutedEventArgs e)
    {
      // The menu is anchored to the clicked button so it opens next to it.
      var menu = (ContextMenu)Resources["LegendContextMenu"].NotNull();
      menu.PlacementTarget = sender as UIElement;
      menu.IsOpen = true;
    }

    private void ExecuteChangeLegendPositionCommand(object sender, ExecutedRoutedEventArgs e)
    {
      // A parameter that is not a CornerPosition changes nothing, but the event is still marked
      // handled so it stops routing.
      if (e.Parameter is not CornerPosition position)
      {
        Checker.ShouldNotBeHere();
        e.Handled = true;
        return;
      }

      Measurement.Configuration.LegendPosition = position;
      SetLegendState();
      e.Handled = true;
    }

    private void _legendModifier_SeriesInfoCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      SetLegendState();
    }

    /// <summary>
    /// Re-evaluated whenever the position command runs or the legend's series collection changes. A
    /// position outside the enum falls back to TopRight.
    /// </summary>
    private void SetLegendState()
    {
      var position = Measurement.Configuration.LegendPosition;
      if (!Enum.IsDefined(position))
      {
        Checker.ShouldNotBeHere();
        position = CornerPosition.TopRight;
      }
      // Top* positions align to the top, and Left positions align to the left. For example,
      // BottomLeft gives Bottom and Left.
      _legendModifier.VerticalAlignment = position is CornerPosition.TopLeft or CornerPosition.TopRight
        ? VerticalAlignment.Top
        : VerticalAlignment.Bottom;

      _legendModifier.HorizontalAlignment = position is CornerPosition.TopLeft or CornerPosition.BottomLeft
      ? HorizontalAlignment.Left
      : HorizontalAlignment.Right;

      var showLegendFeatureEnabled = ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.Legend);
      // The legend is shown only when the measurement type supports it and there is at least one
      // series to list.
      _legendModifier.ShowLegend = showLegendFeatureEnabled && _legendModifier.LegendData.SeriesInfo.Count > 0;
    }

    /// <summary>
    /// Only the populator is released here. Activation subscriptions are disposed by the
    /// WhenActivated scope.
    /// </summary>
    public void Dispose()
    {
      (_chartPopulator as IDisposable)?.Dispose();
    }
      }
