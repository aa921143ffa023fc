/*
 * Wraps one IMeasurement for the measurement view: it exposes the measurement's configuration,
 * creates chart and progress view models for it, and offers start, stop, abort and restart
 * commands that forward straight to the measurement. The start, stop and restart commands take
 * their enabled state from the measurement's CanStart, CanPause and CanRestart observables, moved
 * onto the main-thread scheduler. A subscription on state and configuration completeness keeps a
 * "cannot start" toast in ValidationMessage. Export methods write through the measurement and then
 * send a telemetry event. Every child, command and subscription is added to one
 * CompositeDisposable, which Dispose releases.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Widgets.Charting;

namespace LorbeLix.MeasurementViews;

public sealed partial class MeasurementViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Everything built in the constructor is added here with DisposeWith, so a single Dispose call
    /// tears it all down.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();
    
    /// <summary>
    /// Kept as one instance so the validation subscription can remove and re-add this same object
    /// on every change.
    /// </summary>
    private readonly ToastMessage _cannotStartMessage = new("Some channels of the measurement are missing or invalid.",
                                                            NotificationSeverity.Error);
    
    private readonly ITelemetryService _telemetryService;

    public Configuration Configuration { get; }

    public IMeasurement Measurement { get; }
    
    public ChartsViewModel ChartsViewModel { get; }

    public MeasurementProgressViewModel ProgressViewModel { get; }
    
    public ToastMessageQueue ValidationMessage { get; } = new();

    /// <summary>
    /// Fed from Measurement.IsAbortAvailable and updated on the main-thread scheduler.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _isAbortAvailable;
    public bool IsAbortAvailable => _isAbortAvailable.Value;
    
    public bool IsExportMainDataAvailable { get; }
    
    public ReactiveCommand<Unit, Unit> StartMeasurementCommand { get; }
    
    public ReactiveCommand<Unit, Unit> StopMeasurementCommand { get; }
    
    public ReactiveCommand<Unit, Unit> AbortMeasurementCommand { get; }
    
    public ReactiveCommand<Unit, Unit> RestartMeasurementCommand { get; }
    
    public MeasurementViewModel(IMeasurement measurement, ITelemetryService telemetryService)
    {
        _telemetryService = telemetryService;
        
        Measurement = measurement;
        Configuration = Measurement.Configuration;
        
        // Worked out once from the measurement's runtime type, so it does not change for the life
        // of this view model.
        IsExportMainDataAvailable = ChartFeatureMatrix.IsFeatureAvailable(measurement.GetType(), ChartFeature.MainDataExport);
        
        ChartsViewModel = new ChartsViewModel(
            Measurement,
            ApplicationSettings.Instance.ChartSettings
        ).DisposeWith(_cleanup);

        // Owned by this view model and disposed with it, as ChartsViewModel is.
        ProgressViewModel = new MeasurementProgressViewModel(Measurement).DisposeWith(_cleanup);
        
        // ObserveOn moves can-execute changes onto the main thread, because the measurement may
        // raise them from another thread.
        StartMeasurementCommand = ReactiveCommand.Create(
            StartMeasurement,
            Measurement.CanStart.ObserveOn(RxSchedulers.MainThreadScheduler)
        ).DisposeWith(_cleanup);
        
        StopMeasurementCommand = ReactiveCommand.Create(
            StopMeasurement,
            Measurement.CanPause.ObserveOn(RxSchedulers.MainThreadScheduler)
        ).DisposeWith(_cleanup);
        
        // No can-execute observable is given, so this command is always executable;
        // IsAbortAvailable carries availability separately.
        AbortMeasurementCommand = ReactiveCommand.Create(AbortMeasurement).
            DisposeWith(_cleanup);
        
        RestartMeasurementCommand = ReactiveCommand.Create(
            RestartMeasurement,
            Measurement.CanRestart.ObserveOn(RxSchedulers.MainThreadScheduler)
        ).DisposeWith(_cleanup);
        
        // Measurement has no setter, so this tracks only changes to IsAbortAvailable on the same
        // measurement object.
        this.WhenAnyValue(vm => vm.Measurement.IsAbortAvailable)
            .ToProperty(this, vm => vm.IsAbortAvailable, out _isAbortAvailable, scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);
        
        // This can be done in xaml, but would look ugly
        this.WhenAnyValue(x => x.Measurement.State, x => x.Configuration.IsConfigurationComplete)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(value =>
            {
                // The toast is removed first and then re-added only when needed. For example,
                // incomplete configuration while Running leaves it removed, and incomplete
                // configuration in any other state puts it back.
                ValidationMessage.Dequeue(_cannotStartMessage);
                if (value is { Item2: false, Item1: not MeasurementState.Running })
                {
                    ValidationMessage.Enqueue(_cannotStartMessage);
                }
            })
            .DisposeWith(_cleanup);

        SetupTelemetrySubscriptions();
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }
    
    private void StartMeasurement()
    {
        Measurement.Start(false);
    }
    
    private void StopMeasurement()
    {
        Measurement.Stop();
    }
    
    private void AbortMeasurement()
    {
        Measurement.Abort();
    }
    
    private void RestartMeasurement()
    {
        Measurement.Restart();
    }

    /// <summary>
    /// Telemetry is sent only after the export call returns; if the export throws, no event is
    /// recorded.
    /// </summary>
    public void ExportMainData(string fileName)
    {
        Measurement.ExportMainData(fileName);
        TrackDataExported(DataExportedTelemetryEvent.ExportDataType.MainData);
    }
    
    public void ExportMonitorData(string fileName)
    {
        Measurement.ExportMonitorData(fileName);
        TrackDataExported(DataExportedTelemetryEvent.ExportDataType.MonitorData);
    }
    
    public void TrackDataExported(DataExportedTelemetryEvent.ExportDataType exportDataType)
    {
        // ApiName is reported as "Unknown" when Description or its ApiName is null.
        _telemetryService.SendEvent(new DataExportedTelemetryEvent(Measurement.Description?.ApiName ?? "Unknown",
                                                                   exportDataType));
    }

    public record DataExportedTelemetryEvent(string BackendMeasurementType, DataExportedTelemetryEvent.ExportDataType DataType) : TelemetryEvent(1)
    {
        /// <summary>
        /// The PNG and print values are not used in this file; TrackDataExported is public so other
        /// callers can report them.
        /// </summary>
        public enum ExportDataType
        {
            MainData,
            MonitorData,
            MainPng,
            MainWhitePng,
            MainPrint
        }
    }
}
