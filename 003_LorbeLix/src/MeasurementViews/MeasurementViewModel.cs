/*
 * Wraps one measurement for its screen: it starts, stops, aborts and restarts it, exposes its
 * chart and progress models, exports its data and sends usage events. The constructor wires
 * everything in order: it copies the configuration, builds the chart and progress models, creates
 * the commands, mirrors abort availability and then sets up telemetry subscriptions. Every command
 * and model it creates goes into one disposable collection, so a single Dispose call releases them
 * all. Export methods send their telemetry event only after the export call returns.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Widgets.Charting;

namespace LorbeLix.MeasurementViews
{
    /// <summary>
    /// Represents the backend logic of the
    /// <see cref="BasicMeasurementView{TViewModel}"/>.
    /// </summary>
    public sealed partial class MeasurementViewModel : ReactiveObject, IDisposable
    {
        public Configuration Configuration { get; }
        public IMeasurement Measurement { get; }

        public ChartsViewModel ChartsViewModel { get; }
        public MeasurementProgressViewModel ProgressViewModel { get; }

        readonly ObservableAsPropertyHelper<bool> _isAbortAvailable;
        public bool IsAbortAvailable => _isAbortAvailable.Value;

        public bool IsExportMainDataAvailable { get; }

        public ReactiveCommand<Unit, Unit> StartMeasurementCommand { get; }
        public ReactiveCommand<Unit, Unit> StopMeasurementCommand { get; }
        public ReactiveCommand<Unit, Unit> AbortMeasurementCommand { get; }
        public ReactiveCommand<Unit, Unit> RestartMeasurementCommand { get; }

        readonly CompositeDisposable _cleanup = [];

        readonly ITelemetryService _telemetryService;

        /// <summary>
        /// Decides export support once, from the measurement's runtime type, so the flag never
        /// changes for the life of this model.
        /// </summary>
        public MeasurementViewModel(
            IMeasurement measurement,
            ITelemetryService telemetryService)
        {
            _telemetryService = telemetryService;
            Measurement = measurement;
            Configuration = Measurement.Configuration;

            IsExportMainDataAvailable
                = ChartFeatureMatrix.IsFeatureAvailable(
                    measurement.GetType(), ChartFeature.ExportMainData);

            // Charting
            ChartsViewModel =
                new ChartsViewModel(Measurement, ApplicationSettings.Instance.ChartSettings)
                .DisposeWith(_cleanup);
            ProgressViewModel =
                new MeasurementProgressViewModel(Measurement)
                .DisposeWith(_cleanup);

            // Commands
            StartMeasurementCommand = ReactiveCommand
                .Create(StartMeasurement, Measurement.CanStart.ObserveOn(RxSchedulers.MainThreadScheduler))
                .DisposeWith(_cleanup);
            // The measurement's availability streams are observed on the main-thread scheduler, so
            // command enablement changes are raised on the UI thread.
            StopMeasurementCommand = ReactiveCommand
                .Create(StopMeasurement, Measurement.CanPause.ObserveOn(RxSchedulers.MainThreadScheduler))
                .DisposeWith(_cleanup);
            // Has no can-execute stream, so the command is always enabled; IsAbortAvailable is a
            // separate property for the view.
            AbortMeasurementCommand = ReactiveCommand
                .Create(AbortMeasurement)
                .DisposeWith(_cleanup);
            RestartMeasurementCommand = ReactiveCommand
                .Create(RestartMeasurement, Measurement.CanRestart.ObserveOn(RxSchedulers.MainThreadScheduler))
                .DisposeWith(_cleanup);

            // Reads false until the measurement reports a value, and updates are delivered on the
            // main thread.
            this.WhenAnyValue(vm => vm.Measurement.IsAbortAvailable)
                .ToProperty(
                    this, vm => vm.IsAbortAvailable, out _isAbortAvailable,
                    false, RxSchedulers.MainThreadScheduler)
                .DisposeWith(_cleanup);

            // Runs last, after every command and child model is assigned.
            SetupTelemetrySubscriptions();
        }

        /// <summary>
        /// Releases the chart and progress models, all four commands and the abort-availability
        /// subscription together.
        /// </summary>
        public void Dispose() => _cleanup.Dispose();

        void StartMeasurement() => Measurement.Start(false);
        void StopMeasurement() => Measurement.Stop();
        void AbortMeasurement() => Measurement.Abort();
        void RestartMeasurement() => Measurement.Restart();

        /// <summary>
        /// Reports changed axis limits (once the user stops changing them for a second) and legend
        /// moves; the values present at construction are not reported.
        /// </summary>
        void SetupTelemetrySubscriptions()
        {
            Configuration.AxesLimits
                .WhenAnyValue(limits => limits.XMin, limits => limits.XMax, limits => limits.YMin, limits => limits.YMax)
                .Skip(1)
                .Throttle(TimeSpan.FromSeconds(1))
                .Subscribe(limits => _telemetryService.SendEvent(ReportAxisLimits(limits.Item1, limits.Item2, limits.Item3, limits.Item4)))
                .DisposeWith(_cleanup);
            Configuration.WhenAnyValue(configuration => configuration.LegendPosition)
                .Skip(1)
                .Subscribe(position => _telemetryService.SendEvent(ReportLegendMove(position)))
                .DisposeWith(_cleanup);
        }

        public void ExportMainData(string fileName)
        {
            Measurement.ExportMainData(fileName);

            // If the export throws, this line is never reached and no event is sent.
            TrackDataExported(DataExportedTelemetryEvent.ExportDataType.MainData);
        }

        public void ExportMonitorData(string fileName)
        {
            Measurement.ExportMonitorData(fileName);

            TrackDataExported(DataExportedTelemetryEvent.ExportDataType.MonitorData);
        }

        /// <summary>
        /// Public so that other kinds of export, such as PNG or print, can report themselves
        /// through the same event. The type name falls back to "Unknown" when Description or its
        /// ApiName is null.
        /// </summary>
        public void TrackDataExported(DataExportedTelemetryEvent.ExportDataType exportDataType)
        {
            _telemetryService.SendEvent(new DataExportedTelemetryEvent(
                Measurement.Description?.ApiName ?? "Unknown",
                exportDataType
            ));
        }

        record AxisLimitsTelemetryEvent(
            string BackendMeasurementType,
            bool XMin,
            bool XMax,
            bool YMin,
            bool YMax
        ) : TelemetryEvent(EventVersion: 1);

        /// <summary>
        /// Records only whether each limit is finite, never the limit itself. For example, (0,
        /// +Infinity, NaN, 10) gives XMin true, XMax false, YMin false, YMax true. This only builds
        /// the event and does not send it.
        /// </summary>
        AxisLimitsTelemetryEvent ReportAxisLimits(
            double xMin,
            double xMax,
            double yMin,
            double yMax
        ) => new(
            Measurement.Description?.ApiName ?? "Unknown",
            double.IsFinite(xMin),
            double.IsFinite(xMax),
            double.IsFinite(yMin),
            double.IsFinite(yMax)
        );

        record LegendMovedTelemetryEvent(
            string BackendMeasurementType,
            CornerPosition Position
        ) : TelemetryEvent(EventVersion: 1);

        /// <summary>
        /// Only builds the event and does not send it.
        /// </summary>
        LegendMovedTelemetryEvent ReportLegendMove(CornerPosition position) => new(
            Measurement.Description?.ApiName ?? "Unknown",
            position
        );

        /// <summary>
        /// Signals a measurement's data was exported in any way
        /// </summary>
        public record DataExportedTelemetryEvent(
            string BackendMeasurementType,
            DataExportedTelemetryEvent.ExportDataType DataType
        ) : TelemetryEvent(EventVersion: 1)
        {
            public enum ExportDataType
            {
                MainData,
                MonitorData,
                MainPng,
                MainWhitePng,
                MainPrint,
            }
        }
    }
}
