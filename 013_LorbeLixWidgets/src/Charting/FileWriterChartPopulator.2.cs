/*
 * Plots events written over time and overlays a text box showing free space on the target drive,
 * the current file size and an estimated time until the drive fills. A DriveSpaceHelper for the
 * root of the configured directory is built at construction. It is built again, and the failure
 * flag cleared, whenever the measurement enters Running. DisplayInformation reads the first
 * annotation as a TextAnnotation, so SetupCharts must add it before the first UpdateMainChart.
 */
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

internal class FileWriterChartPopulator : YChartPopulator {
    /// <summary>
    /// Holds the state subscription so that Dispose ends it.
    /// </summary>
    private readonly CompositeDisposable _cleanup = [];

    private DriveSpaceHelper? _driveSpaceHelper;
    private readonly FileWriterMeasurement _fileWriterMeasurement;
    /// <summary>
    /// Set after a NullReferenceException so the failure is reported once, until the next start
    /// resets it.
    /// </summary>
    private bool _displayInformationFailed;

    public override string MainXAxisTitle => "Time (s)";

    public override string MainYAxisTitle => "Events written";

    public FileWriterChartPopulator(SciChartSurface mainChart, FileWriterMeasurement measurement)
        : base(mainChart, null, measurement) {
        _fileWriterMeasurement = measurement;
        SetInitialState(measurement.Configuration.Directory);

        // Each change of state to Running rebuilds the helper, picking up a directory changed
        // since the last run.
        this.WhenAnyValue(x => x._measurement.State)
            .Where(state => state == MeasurementState.Running)
            .Subscribe(_ => SetInitialState(measurement.Configuration.Directory))
            .DisposeWith(_cleanup);
    }

    public override void Dispose() {
        _cleanup?.Dispose();
        base.Dispose();
    }

    public override void SetupCharts() {
        base.SetupCharts();
        _mainChart.Annotations.Add(new TextAnnotation {
            FontSize = 14
        });
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data) {
        Checker.ShouldBe(data.Count == 1);

        _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries, 32);
        DisplayInformation();
    }

    private void DisplayInformation() {
        if (_displayInformationFailed) {
            return;
        }

        try {
            var remainingTimeInSeconds = _driveSpaceHelper.GetTimeEstimateToFillDrive();
            // NaN shows "..." and infinity shows "∞". Any other value is shown as a time span of
            // that many seconds.
            var remainingTimeString = double.IsNaN(remainingTimeInSeconds) ? "..." :
                double.IsInfinity(remainingTimeInSeconds) ? "∞" :
                TimeSpan.FromSeconds(remainingTimeInSeconds).ToShortString();

            var availableSpace = _driveSpaceHelper.GetAvailableSpaceInWorkspace();
            // Bytes are divided by 1e9, so 12,345,678,901 bytes shows as 12.35 GB in the current
            // culture's number format.
            var availableSpaceString = double.IsNaN(availableSpace) ? "..." :
                $"{(double)availableSpace / 1e9:n2} GB";

            ((TextAnnotation)_mainChart.Annotations[0]).Text = $"Available space: {availableSpaceString}\n" +
                                                               $"File size: {_fileWriterMeasurement.CurrentFileSize / 1e9:n2} GB\n" +
                                                               $"Estimated time: {remainingTimeString}";
        }
        catch (NullReferenceException ex) {
            // Records which of the references were null so the report shows where the failure came
            // from.
            var message = $"Unhandled NullReferenceException: " +
                          $"_driveSpaceHelper is null: {_driveSpaceHelper == null};" +
                          $"_mainChart is null: {_mainChart == null};" +
                          $"_mainChart.Annotations is null: {_mainChart?.Annotations == null}" +
                          $"_fileWriterMeasurement is null: {_fileWriterMeasurement == null}";
            Context.HomeCaller.TrySendNotification(message);
            Context.Logger.LogError(ex, message);

            _displayInformationFailed = true;
        }
    }

    private void SetInitialState(string directoryPath) {
        _displayInformationFailed = false;
        _driveSpaceHelper = new DriveSpaceHelper(Path.GetPathRoot(directoryPath));
    }
}
