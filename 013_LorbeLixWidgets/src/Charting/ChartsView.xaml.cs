/*
 * Shows one measurement as live charts and keeps them in step with its configuration and view
 * model. Each activation wires view-model settings to both SciChart surfaces and creates an
 * AxisLimitsController over the four limiter controls and the main chart's axes. New data frames
 * pass through ObserveNewData into a chart populator chosen by the measurement's runtime type.
 * Limit changes are batched per dispatcher pass and sent through ZoomToLimitsCommand, which
 * animates each requested axis side toward its configured limit. Marker mode attaches temporary
 * mouse and key handlers that Deregister removes again, and the legend's corner follows the
 * configuration's LegendPosition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Charts;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model.ChartData;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using SciChart.Drawing.Common;
using SciChart.Drawing.HighSpeedRasterizer;
using SciChart.Drawing.VisualXcceleratorRasterizer;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Widgets.Charting;

namespace LorbeLix.Widgets.Charting;

public sealed partial class ChartsView : IDisposable
{
    /// <summary>
    /// These fields are static, so every ChartsView shares one logger and one _homeCaller.
    /// </summary>
    private static readonly ILogger<Context> _logger = Context.Logger;
    private static readonly IHomeCaller _homeCaller = Context.HomeCaller;
    /// <summary>
    /// This flag is static, so ReportRenderingTypeOnce reports only for the first view that is
    /// activated in the process.
    /// </summary>
    private static bool _renderingTypeReported;

    /// <summary>
    /// The legend context-menu items raise this command with a CornerPosition as CommandParameter,
    /// and the constructor binds it to ExecuteChangeLegendPositionCommand.
    /// </summary>
    public static RoutedCommand ChangeLegendPositionCommand { get; } =
        new("ChangeLegendPosition", typeof(ChartsView));

    /// <summary>
    /// This is the cursor the user chose. MouseLeave resets the surface cursor to Arrow and
    /// MouseEnter restores this value. OnEditMarkerMode treats a value of Pen as the sign that
    /// marker mode is active.
    /// </summary>
    private Cursor _chartCursor = Cursors.Arrow;
    /// <summary>
    /// The marker-mode delegates are stored so that Deregister can detach exactly the instances
    /// that OnEditMarkerMode attached.
    /// </summary>
    private MouseButtonEventHandler? _mouseClick;
    private MouseButtonEventHandler? _rightButtonClick;
    private KeyEventHandler? _escKeyUp;
    /// <summary>
    /// InitializeChart picks the populator from the measurement type, and Dispose disposes it when
    /// it is IDisposable.
    /// </summary>
    private IChartPopulator? _chartPopulator;
    private AxisLimitsController? _axisLimitsController;
    /// <summary>
    /// WhenActivated can run more than once. This guard keeps InitializeChart to a single run,
    /// which matters because it attaches the log-axis toggle handlers with +=.
    /// </summary>
    private bool _isChartInitialized;
    private bool _hardwareAccelerationWarningShown;

    /// <summary>
    /// Every access reads the current ViewModel. A later change of Measurement is routed to
    /// Checker.ShouldNotBeHere at the end of activation, so the populator stays matched to the
    /// first measurement.
    /// </summary>
    private IMeasurement Measurement => ViewModel.NotNull().Measurement;

    public ChartsView()
    {
        InitializeComponent();

        // The axes the populators read: both axes of the main chart that the log toggles switch
        // between, and the monitor chart's own Y axis beside its two extra ones from the XAML.
        _mainChart.SetValue(SwitchAxisTypeBehavior.DefaultXAxisProperty, _mainChart.Resources["MainXAxis"]);
        _mainChart.SetValue(SwitchAxisTypeBehavior.AlternativeXAxisProperty, _mainChart.Resources["MainXLogAxis"]);
        _mainChart.SetValue(SwitchAxisTypeBehavior.DefaultYAxisProperty, _mainChart.Resources["MainYAxis"]);
        _mainChart.SetValue(SwitchAxisTypeBehavior.AlternativeYAxisProperty, _mainChart.Resources["MainYLogAxis"]);
        _monitorChart.SetValue(SwitchAxisTypeBehavior.DefaultYAxisProperty, _monitorChart.YAxis);

        // Everything added to disposables is torn down on deactivation and rebuilt on the next
        // activation.
        this.WhenActivated(disposables =>
        {
            DataContext = ViewModel;

            if (!_isChartInitialized)
            {
                InitializeChart();
                _isChartInitialized = true;
            }

            // Range markers from the view model go into the second slice modifier. User markers
            // live in markerModifier, so the two sets stay separate.
            var rangeMarkerBinding = new RangeMarkerBinding(ViewModel.RangeMarkers)
                .DisposeWith(disposables);
            _rangeMarkerModifier.VerticalLines = rangeMarkerBinding.Lines;

            // Applies the checkbox state here because OnVisualXcelleratorCheckedChanged ignores
            // changes before the control is loaded. The XAML defaults the checkbox to checked, and
            // an indeterminate state counts as off.
            SetVisualExcelleratorIsEnabled(_visualXcellerator.IsChecked ?? false);

            // WhenAnyValue emits the current value at once, so the setting is applied on
            // activation and again on every change. A failure shows the warning only when silent
            // fallback is not allowed.
            this.WhenAnyValue(v => v.ViewModel.ChartSettings.AllowSilentFallbackToSoftwareRendering)
                .Subscribe(allowFallback =>
                {
                    try
                    {
                        VisualXcceleratorEngine.SetDowngradeWithoutException(_mainChart, allowFallback);
                        VisualXcceleratorEngine.SetDowngradeWithoutException(_monitorChart, allowFallback);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogTrace("Exception in VisualXcceleratorEngine.SetDowngradeWithoutException: {ExceptionType}: {ExceptionMessage}", exception.GetType(), exception.Message);
                        if (!allowFallback)
                        {
                            ShowHardwareAccelerationWarning();
                        }
                    }
                })
                .DisposeWith(disposables);

            // Both surfaces get the same priority, and FfToScRenderPriority maps High to
            // SciChart's Immediate.
            this.WhenAnyValue(v => v.ViewModel.ChartSettings.RenderPriority)
                .Subscribe(renderPriority =>
                {
                    var surfaceRenderPriority = FfToScRenderPriority(renderPriority);
                    _mainChart.RenderPriority = surfaceRenderPriority;
                    _monitorChart.RenderPriority = surfaceRenderPriority;
                })
                .DisposeWith(disposables);

            // Runs after the acceleration calls above, so the report reflects the surfaces as they
            // are at that point.
            ReportRenderingTypeOnce();

            // The axes are passed as observables because the XAML style triggers replace the main
            // chart's X and Y axis objects with logarithmic ones whenever a log toggle changes.
            _axisLimitsController = new AxisLimitsController(
                    Measurement.Configuration.AxesLimits,
                    _yMaxLimiter,
                    _yMinLimiter,
                    _xMaxLimiter,
                    _xMinLimiter,
                    _mainChart.ObserveDependencyProperty<NumericAxis>(SciChartSurface.YAxisProperty),
                    _mainChart.ObserveDependencyProperty<NumericAxis>(SciChartSurface.XAxisProperty)
                )
                .DisposeWith(disposables);


            // Each time the X axis object is replaced, Switch drops the old axis's range stream
            // and follows the new one. For example, after a switch to MainXLogAxis, only its
            // ranges reach VisibleXRange, with IsLogarithmicAxis set to true. A null axis or a
            // null range yields null.
            _mainChart.ObserveDependencyProperty<AxisBase>(SciChartSurface.XAxisProperty)
                .Select(axis => axis?.ObserveDependencyProperty<IRange>(AxisCore.VisibleRangeProperty)
                    .Select(range =>
                    {
                        var drange = range?.AsDoubleRange();
                        return drange == null
                            ? null
                            : new VisibleChartRange(drange.Min, drange.Max, axis.IsLogarithmicAxis);
                    }) ?? Observable.Return<VisibleChartRange?>(null))
                .Switch()
                .Subscribe(visible => { ViewModel.VisibleXRange = visible; })
                .DisposeWith(disposables);

            // Picks one of three DrawingBrush resources by ZoomExtentsTo. This mapping and the
            // tooltip mapping below must gain an arm together when ZoomToBehavior gains a value,
            // or the new value reaches the exception arm.
            _axisLimitsController.WhenAnyValue(x => x.ZoomExtentsTo)
                .Select(zoom =>
                {
                    return zoom switch
                    {
                        ZoomToBehavior.Normal => "ZoomExtentsNormal",
                        ZoomToBehavior.Limits => "ZoomExtentsToLimits",
                        ZoomToBehavior.ClearLimits => "ZoomExtentsClearLimits",
                        _ => throw Checker.NewWrongPlaceException()
                    };
                })
                .Select(iconKey => (DrawingBrush)FindResource(iconKey))
                .BindTo(this, x => x._ZoomExtentsIcon.Fill)
                .DisposeWith(disposables);

            // Supplies the tooltip text for the same three behaviours as the icon above.
            _axisLimitsController.WhenAnyValue(x => x.ZoomExtentsTo)
                .Select(zoom =>
                {
                    return zoom switch
                    {
                        ZoomToBehavior.Normal => "Zoom to Extents",
                        ZoomToBehavior.Limits => "Zoom to Limits",
                        ZoomToBehavior.ClearLimits => "Clear Limits and zoom to Extents",
                        _ => throw Checker.NewWrongPlaceException()
                    };
                })
                .BindTo(this, x => x._ZoomExtentsButton.ToolTip)
                .DisposeWith(disposables);

            // Buffer is used to separate individual changes e.g. limit changes and visible chart range changes
            _axisLimitsController.LimitsRefresh
                .SkipUntil(Observable.Return(Unit.Default, 
                    new DispatcherScheduler(Dispatcher, DispatcherPriority.Loaded)))
                .Buffer(_axisLimitsController.LimitsRefresh
                    .Throttle(TimeSpan.Zero, new DispatcherScheduler(Dispatcher, DispatcherPriority.Loaded)))
                .Where(changes => changes.Any())
                .Subscribe(changes =>
                {
                    // SkipUntil drops refreshes raised before the first Loaded-priority dispatcher
                    // pass. Each buffer closes when the zero-delay throttle fires on the
                    // dispatcher, so flags raised in one pass are ORed together here. For example,
                    // XMin followed by YMax becomes XMin|YMax, and a single command call then
                    // animates both axes.
                    var mergedChanges = changes.Aggregate(ZoomToExtentDirection.None, (agg, i) => agg | i);
                    // Passing this as the target routes the command to the UserControl's binding,
                    // which runs ZoomToLimitsCommand_Executed.
                    ChartCommands.ZoomToLimitsCommand.Execute(mergedChanges, this);
                })
                .DisposeWith(disposables);

            // Each frame carries whether the measurement has restarted since the previous frame,
            // and HandleNewDataFrame uses that to zoom to extents.
            ObserveNewData(this.WhenAnyValue(x => x.ViewModel.Measurement.CurrentData))
                .Subscribe(x => HandleNewDataFrame(x.Data, x.RestartLimits))
                .DisposeWith(disposables);

            // The measurement is expected to stay fixed for the life of the view.
            this.ObservableForProperty(x => x.ViewModel.Measurement)
                .Subscribe(_ => Checker.ShouldNotBeHere())
                .DisposeWith(disposables);
        });

        // Whether the legend is shown depends on the series count, so it is recomputed whenever
        // the legend's series list changes. This handler is attached once, outside activation.
        _legendModifier.LegendData.SeriesInfo.CollectionChanged += (_, _) => { SetLegendState(); };

        CommandBindings.Add(
            new CommandBinding(ChangeLegendPositionCommand, ExecuteChangeLegendPositionCommand));
    }

    /// <summary>
    /// Tags every frame from source with a restart flag and passes it on only while the control is
    /// visible. CombineLatest re-emits the latest tuple when visibility returns, and
    /// DistinctUntilChanged suppresses it when it equals the last tuple delivered. As a result,
    /// hiding and reshowing the view does not redraw the same frame.
    /// </summary>
    private IObservable<(DataFrame? Data, bool RestartLimits)> ObserveNewData(
        IObservable<DataFrame?> source) =>
        Observable.Create<(DataFrame? Data, bool RestartLimits)>(observer =>
            {
                // Starts true, so the first frame after subscribing is treated as a restart and
                // zooms to extents.
                var measurementRestarted = true;
                // This sets the flag again each time State becomes Running, including when it is
                // already Running at subscription time.
                var stateSubscription = this.WhenAnyValue(x => x.ViewModel.Measurement.State)
                    .Where(state => state == MeasurementState.Running)
                    .Subscribe(_ => { measurementRestarted = true; });
                // The flag is cleared on the first frame from source, even when that frame is
                // later dropped because the view is hidden.
                var dataSubscription = source.Subscribe(d =>
                    {
                        // The frame is emitted before the reset, so only the first frame after a
                        // restart carries true.
                        observer.OnNext((d, measurementRestarted));
                        measurementRestarted = false;
                    },
                    observer.OnError,
                    observer.OnCompleted);
                // Unsubscribing disposes both the state and the data subscriptions.
                return new CompositeDisposable(stateSubscription, dataSubscription);
            })
            .CombineLatest(
                this.WhenAnyValue(v => v.IsVisible),
                (data, isVisible) => (data, isVisible))
            .Where(t => t.isVisible)
            .Select(t => t.data)
            .DistinctUntilChanged();

    /// <summary>
    /// Logs the render surface type of both charts at trace level. When the two types differ, it
    /// also passes the message to _homeCaller.TrySendNotification.
    /// </summary>
    private void ReportRenderingTypeOnce()
    {
        if (_renderingTypeReported)
        {
            return;
        }

        var typeName = _mainChart.RenderSurface.GetType().Name;
        var typeName2 = _monitorChart.RenderSurface.GetType().Name;
        if (typeName == typeName2)
        {
            // Compares the type name as a string. Any other name is logged as it stands.
            if (typeName == "VisualXcceleratorRenderSurface")
            {
                _logger.LogTrace("Rendering by DirectX");
            }
            else
            {
                _logger.LogTrace("Rendering by {name}", typeName);
            }
        }
        else
        {
            var message = $"Rendering by {typeName}, {typeName2}";
            _logger.LogTrace("Interesting. {message}", message);
            _homeCaller.TrySendNotification(message);
        }

        _renderingTypeReported = true;
    }

    /// <summary>
    /// Shows the log-axis and fixed-ratio buttons according to ChartFeatureMatrix, then builds the
    /// populator and hides the monitor area when it is unsupported. It then runs SetupCharts,
    /// applies the legend state and ties the log toggles to the configuration. The handlers are
    /// attached with +=, so this must run only once per view.
    /// </summary>
    private void InitializeChart()
    {
        _isXAxisLogarithmicButton.Visibility =
            ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.LogX)
                ? Visibility.Visible
                : Visibility.Collapsed;
        _isYAxisLogarithmicButton.Visibility =
            ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.LogY)
                ? Visibility.Visible
                : Visibility.Collapsed;
        _fixedRatioButton.Visibility =
            ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.FixedRatio)
                ? Visibility.Visible
                : Visibility.Collapsed;

        (_chartPopulator as IDisposable)?.Dispose();

        // The first matching arm wins, so an arm for a subtype must come before its base type's
        // arm. Some populators get only the main chart, and the Histogram2D and TimeDifferences
        // populators also get the heat map legend and its border. An unlisted type reaches the
        // exception arm.
        _chartPopulator = Measurement switch
        {
            CorrelationMeasurement correlationMeasurement => new CorrelationChartPopulator(
                _mainChart, _monitorChart, correlationMeasurement),
            HeraldedG2Measurement heraldedG2Measurement => new HeraldedG2ChartPopulator(
                _mainChart, _monitorChart, heraldedG2Measurement),
            CounterMeasurement counterMeasurement => new CounterChartPopulator(
                _mainChart, counterMeasurement),
            CountrateMeasurement countRateMeasurement => new CountrateChartPopulator(
                _mainChart, countRateMeasurement),
            HistogramMeasurement histogramMeasurement => new HistogramChartPopulator(
                _mainChart,
                _monitorChart, histogramMeasurement),
            Histogram2DMeasurement => new Histogram2DChartPopulator(
                _mainChart,
                _monitorChart, ViewModel.NotNull().ChartSettings, _heatMapLegend, _heatMapBorder, Measurement),
            FrequencyStabilityMeasurement adevMeasurement =>
                new FrequencyStabilityChartPopulator(_mainChart, _monitorChart, adevMeasurement),
            ScopeMeasurement scopeMeasurement => new ScopeChartPopulator(_mainChart,
                _monitorChart,
                scopeMeasurement),
            CountBetweenMarkersMeasurement => new CountBetweenMarkersChartPopulator(_mainChart,
                _monitorChart,
                Measurement),
            HistogramLogBinsMeasurement histogramLogBinsMeasurement =>
                new HistogramLogBinsChartPopulator(_mainChart,
                    _monitorChart, histogramLogBinsMeasurement),
            TimeDifferencesMeasurement => new TimeDifferencesChartPopulator(
                _mainChart,
                _monitorChart, ViewModel.NotNull().ChartSettings, _heatMapLegend, _heatMapBorder, Measurement),
            FileWriterMeasurement fileWriterMeasurement => new FileWriterChartPopulator(
                _mainChart, fileWriterMeasurement),
            PulsePerSecondMonitorMeasurement => new PulsePerSecondMonitorPopulator(_mainChart, Measurement),
            FrequencyCounterMeasurement frequencyCounterMeasurement => new FrequencyCounterChartPopulator(
                _mainChart, frequencyCounterMeasurement),
            PhaseNoiseMeasurement phaseNoiseMeasurement => new PhaseNoiseChartPopulator(
                _mainChart, _monitorChart, phaseNoiseMeasurement),
            StartStopMeasurement startStopMeasurement => new StartStopChartPopulator(
                _mainChart, _monitorChart, startStopMeasurement),
            _ => throw Checker.NewWrongPlaceException()
        };

        // Collapsing the splitter and the grid and setting the row to Auto shrinks the XAML's
        // 150-pixel monitor row to zero height.
        if (!ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.TimeTrace))
        {
            _gridSplitter.Visibility = Visibility.Collapsed;
            _subchartGrid.Visibility = Visibility.Collapsed;
            _subchartRow.Height = GridLength.Auto;
        }

        // Runs only after the monitor area has been shown or hidden.
        _chartPopulator.SetupCharts();

        // Applies the legend state before any data arrives. The CollectionChanged handler keeps it
        // current afterwards.
        SetLegendState();

        // IsChecked is restored before the handlers are attached, so restoring does not write the
        // values back. The XAML triggers still swap in the logarithmic axes.
        _isXAxisLogarithmicButton.IsChecked = Measurement.Configuration.IsXAxisLogarithmic;
        _isYAxisLogarithmicButton.IsChecked = Measurement.Configuration.IsYAxisLogarithmic;
        _isXAxisLogarithmicButton.Checked +=
            (_, _) => { Measurement.Configuration.IsXAxisLogarithmic = true; };
        _isXAxisLogarithmicButton.Unchecked += (_, _) => { Measurement.Configuration.IsXAxisLogarithmic = false; };
        _isYAxisLogarithmicButton.Checked += (_, _) => { Measurement.Configuration.IsYAxisLogarithmic = true; };
        _isYAxisLogarithmicButton.Unchecked += (_, _) => { Measurement.Configuration.IsYAxisLogarithmic = false; };
    }

    /// <summary>
    /// A null frame clears both charts. Otherwise the main chart is updated, then the monitor chart
    /// when monitor data exists. A restart additionally zooms the main chart to extents and
    /// switches the monitor X axis to AutoRange.Always.
    /// </summary>
    private void HandleNewDataFrame(DataFrame? frame, bool measurementRestarted)
    {
        if (_chartPopulator == null)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        // the main chart and monitor chart share a WriteableBitmap with the VisualXccelerator and updates on the main chart
        // would invalidate the monitor chart. Invalidation leads to a flickering on the monitor chart.
        // Thus, both updates are placed in a _mainChart updates suspension block.
        using var _ = _monitorChart.SuspendUpdates();
        // Using declarations dispose in reverse order, so the main chart resumes first and the
        // monitor chart resumes last, after both hold the new data.
        using var __ = _mainChart.SuspendUpdates();

        if (frame == null)
        {
            _chartPopulator.ClearCharts();
        }
        else
        {
            // update main chart
            _chartPopulator.UpdateMainChart(frame.MeasurementData);

            // update zoom extends if there is new data and the measurement has been restarted
            if (frame.MeasurementData.Any(x => x.DataSeries.Count > 0) && measurementRestarted)
            {
                // This runs only when some series has points. For example, a restart whose first
                // frame is empty keeps the current view, and later frames do not retry because
                // ObserveNewData has already cleared the flag.
                _mainChart.ZoomExtents();
            }

            // update monitor chart, if needed
            if (frame.MonitorBackendData != null)
            {
                _chartPopulator.UpdateMonitorChart(frame.MonitorBackendData);

                if (measurementRestarted)
                {
                    // The monitor X axis is set to follow its data after a restart and is not
                    // reset anywhere in this code.
                    _monitorChart.XAxis.AutoRange = AutoRange.Always;
                }
            }
        }
    }

    /// <summary>
    /// With ClearLimits, all four limits are first set to NaN. SetAxisSmoothlyToLimits then
    /// receives a non-null NaN pair for each axis, switches the axis to AutoRange.Always and only
    /// adjusts GrowBy.
    /// </summary>
    private void ZoomToExtentCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (sender is not IInputElement target)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        // The ! assumes that activation has already created the controller.
        if (_axisLimitsController!.ZoomExtentsTo == ZoomToBehavior.ClearLimits)
        {
            Measurement.Configuration.AxesLimits.XMin = double.NaN;
            Measurement.Configuration.AxesLimits.XMax = double.NaN;
            Measurement.Configuration.AxesLimits.YMin = double.NaN;
            Measurement.Configuration.AxesLimits.YMax = double.NaN;
        }

        ChartCommands.ZoomToLimitsCommand.Execute(ZoomToExtentDirection.All, target);
    }

    /// <summary>
    /// Leaves marker mode first. A missing or non-direction parameter means All. Sides whose flag
    /// is absent stay null and are left unchanged. For example, XMin alone makes the Y call return
    /// at once and the X call receive (XMin, null).
    /// </summary>
    private void ZoomToLimitsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        Deregister(sender, e);
        var direction = e.Parameter as ZoomToExtentDirection? ?? ZoomToExtentDirection.All;
        double? xMin = direction.HasFlag(ZoomToExtentDirection.XMin) ? Measurement.Configuration.AxesLimits.XMin : null;
        double? xMax = direction.HasFlag(ZoomToExtentDirection.XMax) ? Measurement.Configuration.AxesLimits.XMax : null;
        double? yMin = direction.HasFlag(ZoomToExtentDirection.YMin) ? Measurement.Configuration.AxesLimits.YMin : null;
        double? yMax = direction.HasFlag(ZoomToExtentDirection.YMax) ? Measurement.Configuration.AxesLimits.YMax : null;
        SetAxisSmoothlyToLimits(_mainChart.YAxis, yMin, yMax);
        SetAxisSmoothlyToLimits(_mainChart.XAxis, xMin, xMax);
    }

    /// <summary>
    /// Makes one data unit span the same number of pixels on both axes by widening the axis with
    /// fewer units per pixel, keeping its Min fixed. For example, X 100 over 500 px gives 0.2 and Y
    /// 10 over 200 px gives 0.05, so the Y range grows from 10 to 40. The casts require
    /// VisibleRange to be a DoubleRange.
    /// </summary>
    private void _fixedRatioButton_Click(object sender, RoutedEventArgs e)
    {
        Deregister(sender, e);
        var renderSurface = _mainChart.RenderSurface;
        if (renderSurface.ActualWidth <= 0 || renderSurface.ActualHeight <= 0)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        var xAxisRange = (DoubleRange)_mainChart.XAxis.VisibleRange;
        var yAxisRange = (DoubleRange)_mainChart.YAxis.VisibleRange;
        // aspect ratio of pixel coordinates
        var xAspect = xAxisRange.Diff / renderSurface.ActualWidth;
        var yAspect = yAxisRange.Diff / renderSurface.ActualHeight;
        if (xAspect <= 0 || yAspect <= 0)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        // AutoRange is set to Never so that auto ranging does not overwrite the adjusted range.
        _mainChart.XAxis.AutoRange = AutoRange.Never;
        _mainChart.YAxis.AutoRange = AutoRange.Never;
        if (xAspect < yAspect)
            _mainChart.XAxis.VisibleRange =
                new DoubleRange(xAxisRange.Min, xAxisRange.Min + xAxisRange.Diff * (yAspect / xAspect));
        else
            _mainChart.YAxis.VisibleRange =
                new DoubleRange(yAxisRange.Min, yAxisRange.Min + yAxisRange.Diff * (xAspect / yAspect));
    }

    /// <summary>
    /// Both Checked and Unchecked call this method, and a Pen cursor means marker mode is active.
    /// Leaving runs Deregister, which unchecks the button and re-enters this method while the
    /// cursor is still Pen. That nested call runs Deregister again, and detaching delegates that
    /// are already gone does nothing. Entering attaches the left-click, right-click and key
    /// handlers to the whole control.
    /// </summary>
    private void OnEditMarkerMode(object sender, RoutedEventArgs e)
    {
        if (_chartCursor == Cursors.Pen)
        {
            Deregister(sender, e);
            return;
        }

        SetChartCursor(Cursors.Pen);

        _mouseClick = (_, arg) =>
        {
            // The point is taken relative to the grid lines panel and passed unchanged to
            // AddNewMarker, which converts its X to a data value.
            var mousePoint = arg.GetPosition((UIElement)_mainChart.GridLinesPanel);
            if (markerModifier.IsPointWithinBounds(mousePoint, _mainChart.ModifierSurface))
            {
                var anySelectedAnnotation =
                    markerModifier.VerticalLines.Any(annotation => annotation.IsSelected);
                // A click inside the modifier bounds while a marker is selected adds nothing, so
                // clicking on a selected marker does not create a new one.
                if (anySelectedAnnotation)
                {
                    return;
                }
            }

            AddNewMarker(mousePoint);
        };

        _rightButtonClick = (_, _) => { DeleteSelectedMarker(); };

        // Escape leaves marker mode and Delete removes the selected markers.
        _escKeyUp = (s, arg) =>
        {
            if (arg.Key == Key.Escape)
            {
                Deregister(s, arg);
            }

            if (arg.Key == Key.Delete)
            {
                DeleteSelectedMarker();
            }
        };

        MouseLeftButtonUp += _mouseClick;
        MouseRightButtonUp += _rightButtonClick;
        KeyUp += _escKeyUp;
    }

    /// <summary>
    /// Sets the remembered cursor and the surface cursor in one assignment.
    /// </summary>
    private void SetChartCursor(Cursor type) => _chartCursor = _mainChart.Cursor = type;

    /// <summary>
    /// X1 is converted through the current X axis, so markers also land correctly on a logarithmic
    /// axis. The style makes each marker labelled and editable.
    /// </summary>
    private void AddNewMarker(Point mousePoint)
    {
        var newVerticalLine = new VerticalLineAnnotation
        {
            X1 = _mainChart.XAxis.GetDataValue(mousePoint.X),
            Style = (Style)Resources["markerStyle"].NotNull()
        };
        markerModifier.VerticalLines.Add(
            newVerticalLine);
    }

    /// <summary>
    /// ToList takes a snapshot first, because removing items while enumerating the live collection
    /// would break the enumeration.
    /// </summary>
    private void DeleteSelectedMarker()
    {
        foreach (var annotation in
                 markerModifier.VerticalLines.Where(annotation => annotation.IsSelected).ToList())
        {
            markerModifier.VerticalLines.Remove(annotation);
        }
    }

    /// <summary>
    /// The XAML also wires this method to the zoom, pan and crosshair buttons, so picking another
    /// tool leaves marker mode. The stored delegates are not cleared, and removing them again later
    /// does nothing.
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

    /// <summary>
    /// The chosen cursor applies only while the pointer is over the main chart.
    /// </summary>
    private void sciChart_MouseEnter(object sender, MouseEventArgs e)
    {
        SetChartCursor(_chartCursor);
    }

    private void sciChart_MouseLeave(object sender, MouseEventArgs e)
    {
        _mainChart.Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// The Tag is the legend's SeriesInfo, and the cast requires its series to be a
    /// FastLineRenderableSeries. An indeterminate checkbox counts as visible.
    /// </summary>
    private void LegendCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        var checkBox = (CheckBox)sender;
        var series = (FastLineRenderableSeries)((SeriesInfo)checkBox.Tag).RenderableSeries;
        series.IsVisible = checkBox.IsChecked != false;
    }

    /// <summary>
    /// Changes made before the control has loaded are ignored, so only the user's own clicks change
    /// acceleration here.
    /// </summary>
    private void OnVisualXcelleratorCheckedChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return; // Otherwise the VisualXcccelerator would switch without user intent e.g. just by opening the chart
        }

        var checkbox = (CheckBox)sender;

        SetVisualExcelleratorIsEnabled(checkbox.IsChecked ?? false);
    }

    /// <summary>
    /// Both charts are switched together. Any exception is logged and raises the once-only warning.
    /// </summary>
    private void SetVisualExcelleratorIsEnabled(bool isEnabled)
    {
        try
        {
            VisualXcceleratorEngine.SetIsEnabled(_mainChart, isEnabled);
            VisualXcceleratorEngine.SetIsEnabled(_monitorChart, isEnabled);
        }
        catch (Exception exception)
        {
            _logger.LogTrace($"VisualXcceleratorEngine.SetIsEnabled, NOK: {exception.Message}");
            ShowHardwareAccelerationWarning();
        }
    }

    /// <summary>
    /// The warning appears at most once per view, whether it comes from enabling acceleration or
    /// from the fallback setting.
    /// </summary>
    private void ShowHardwareAccelerationWarning()
    {
        if (!_hardwareAccelerationWarningShown)
        {
            _hardwareAccelerationWarningShown = true;
            _logger.LogWarning("Could not enable hardware acceleration");
            MessagingInteractions.ShowASubtleNotification(
                "Could not enable hardware acceleration. You can disable this message in Application Settings.");
        }
    }

    /// <summary>
    /// Only the populator is disposed here. Subscriptions end with deactivation.
    /// </summary>
    public void Dispose()
    {
        (_chartPopulator as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Low and Normal map by name, and High maps to Immediate. An unmatched value reaches
    /// Checker.ShouldNotBeHere and then yields Normal.
    /// </summary>
    private static global::SciChart.Charting.Visuals.RenderPriority FfToScRenderPriority(
        Primitives.RenderPriority renderPriority)
    {
        switch (renderPriority)
        {
            case Primitives.RenderPriority.Low:
                return global::SciChart.Charting.Visuals.RenderPriority.Low;
            case Primitives.RenderPriority.Normal:
                return global::SciChart.Charting.Visuals.RenderPriority.Normal;
            case Primitives.RenderPriority.High:
                return global::SciChart.Charting.Visuals.RenderPriority.Immediate;
        }

        Checker.ShouldNotBeHere();
        return global::SciChart.Charting.Visuals.RenderPriority.Normal;
    }

    /// <summary>
    /// Opens the shared legend menu, placed at the clicked button.
    /// </summary>
    private void OnLegendContextMenuButtonClicked(object sender, RoutedEventArgs e)
    {
        var contextMenu = (ContextMenu)this.Resources["LegendContextMenu"].NotNull();
        contextMenu.PlacementTarget = sender as UIElement;
        contextMenu.IsOpen = true;
    }

    /// <summary>
    /// Stores the chosen corner in the configuration and applies it immediately. The event is
    /// marked handled in both branches.
    /// </summary>
    private void ExecuteChangeLegendPositionCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is not CornerPosition newPosition)
        {
            Checker.ShouldNotBeHere();
            e.Handled = true;
            return;
        }

        Measurement.Configuration.LegendPosition = newPosition;

        SetLegendState();

        e.Handled = true;
    }

    /// <summary>
    /// Maps the enum's numeric value to a corner: 0 is top right, 1 top left, 2 bottom left, and 3
    /// or more bottom right. This depends on the order of CornerPosition. An undefined value falls
    /// back to TopRight, and the legend shows only when the feature is available and at least one
    /// series exists.
    /// </summary>
    private void SetLegendState()
    {
        var pos = Measurement.Configuration.LegendPosition;

        if (!Enum.IsDefined(pos))
        {
            Checker.ShouldNotBeHere();
            pos = CornerPosition.TopRight;
        }

        _legendModifier.VerticalAlignment = (int)pos <= 1 ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        _legendModifier.HorizontalAlignment = (int)pos is >= 1 and <= 2
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;

        var isAvailable = ChartFeatureMatrix.IsFeatureAvailable(Measurement.GetType(), ChartFeature.Legend);
        _legendModifier.ShowLegend = isAvailable && _legendModifier.LegendData.SeriesInfo.Count != 0;
    }

    /// <summary>
    /// A null limit means that side was not requested. When both limits are given, the axis
    /// auto-ranges, and GetDefaultGrowBy derives its padding. A single limit on an axis that is not
    /// auto-ranging animates over 300 ms, keeping the current side wherever a limit is NaN or
    /// infinite.
    /// </summary>
    internal static void SetAxisSmoothlyToLimits(IAxis axis, double? limitMin, double? limitMax)
    {
        if (limitMax == null && limitMin == null)
        {
            return;
        }

        // Setting Always here means that the check below always returns for a two-sided call.
        if (limitMin != null && limitMax != null)
        {
            axis.AutoRange = AutoRange.Always;
        }

        if (axis.AutoRange == AutoRange.Always)
        {
            axis.GrowBy = AxisLimitsController.GetDefaultGrowBy(axis, limitMin, limitMax);
            return;
        }

        var oldVisibleRange = axis.VisibleRange.AsDoubleRange();
        // The calculator is taken before zooming, so both limits convert with the current pixel
        // mapping.
        var calculator = axis.GetCurrentCoordinateCalculator();

        var min = limitMin is { } lm1 && double.IsFinite(lm1) ? lm1 : oldVisibleRange.Min;
        var max = limitMax is { } lm2 && double.IsFinite(lm2) ? lm2 : oldVisibleRange.Max;
        // An inverted target takes the opposite bound from the data range. For example, visible
        // 0..10 with limitMin 15 gives 15..10, so max becomes DataRange.Max, say 20, and the axis
        // zooms to 15..20.
        if (min >= max)
        {
            if (limitMin != null)
            {
                max = axis.DataRange.AsDoubleRange().Max;
            }

            if (limitMax != null)
            {
                min = axis.DataRange.AsDoubleRange().Min;
            }
        }

        // While the AxisCore has a SetCurrentValue, it is not implmeneted since it only defines the starting value
        // and behaves as is the property was set on every reload
        axis.Zoom(calculator.GetCoordinate(min), calculator.GetCoordinate(max), TimeSpan.FromMilliseconds(300));
    }


    /// <summary>
    /// These members expose named XAML elements to code outside the view.
    /// </summary>
    public StackPanel ControlPanel => _controlPanel;
    public SciChartSurface SciChart => _mainChart;
    public Grid SubchartGrid => _subchartGrid;
    public Button AbortMeasurementButton => _abortMeasurementButton;
}
