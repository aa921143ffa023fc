/*
 * Polls running measurements once per second and turns the growth of each one's written byte count
 * into a smoothed write rate. Rates are summed per drive root and set against the drive's free
 * space to forecast how long it lasts. Each poll compares the current status snapshot with the one
 * kept from the previous poll, so a measurement contributes only from its second poll onward. A
 * per-drive warning flag carried between polls supplies the hysteresis.
 */
using System.Collections.Concurrent;
using System.IO.Abstractions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base.FileWriterMonitor;

/// <summary>
/// Per-measurement rate in a forecast; as produced by ComputeWriterRate, BytesPerSecond is never
/// negative.
/// </summary>
public record MeasurementFileWriteRateInfo(string MeasurementName, double BytesPerSecond);

public class FileWriterForecastService : IFileWriterForecastService
{
    internal static readonly TimeSpan _updateInterval = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan _smoothingInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A one-second update over a ten-second window gives 0.1, the weight each new instantaneous
    /// rate gets in the exponential average.
    /// </summary>
    private static readonly double _smoothingCoefficient = _updateInterval.TotalSeconds / _smoothingInterval.TotalSeconds;

    private static readonly TimeSpan _warningThreshold = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A drive starts warning below 10 minutes but stops only at 15 or more, so a forecast near 10
    /// minutes does not flicker; at 12 minutes a warning drive stays warning and a quiet one stays
    /// quiet.
    /// </summary>
    private static readonly TimeSpan _warningHysteresisThreshold = TimeSpan.FromMinutes(15);

    public IObservable<IReadOnlyList<DriveFileWriteForecast>> Forecasts { get; }

    private readonly MeasurementPool _measurementPool;
    private readonly IFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>
    /// A measurement gets a rate only if it appears in this previous snapshot, so a newly started
    /// one is skipped for one poll.
    /// </summary>
    private Dictionary<IMeasurement, FileWriterStatus>? _previousStatusByMeasurement = [];
    private DateTimeOffset _previousTime = DateTimeOffset.MinValue;

    /// <summary>
    /// Entries for measurements that stop running or lose their status are dropped at the end of
    /// each poll.
    /// </summary>
    private readonly Dictionary<IMeasurement, double> _smoothedRateByMeasurement = new();
    /// <summary>
    /// Marks drives whose last query failed, so a failure is logged once until that drive is read
    /// successfully again.
    /// </summary>
    private readonly List<string> _driveInfoFailed = [];
    /// <summary>
    /// Rebuilt every poll, so a drive with no forecast in one poll loses its flag and starts
    /// unwarned next time.
    /// </summary>
    private Dictionary<string, bool> _warningStateByDrive = new(StringComparer.OrdinalIgnoreCase);

    public FileWriterForecastService(
        MeasurementPool measurementPool,
        IFileSystem fileSystem,
        TimeProvider time,
        ILogger logger,
        IScheduler? scheduler = null)
    {
        _measurementPool = measurementPool;
        _fileSystem = fileSystem;
        _time = time;
        _logger = logger;

        // Publish and RefCount share one polling sequence among all subscribers, starting it with
        // the first and stopping it when the last leaves.
        Forecasts = new Func<IReadOnlyList<DriveFileWriteForecast>>(ComputeForecasts)
            .Poll(_updateInterval, scheduler ?? Scheduler.Default, true)
            .Catch<IReadOnlyList<DriveFileWriteForecast>, Exception>(ex =>
            {
                Checker.ShouldNotBeHere(ex);
                // Return emits one empty list and then completes, so the stream ends after an
                // exception.
                return Observable.Return(Array.Empty<DriveFileWriteForecast>());
            })
            .Publish()
            .RefCount();
    }

    private IReadOnlyList<DriveFileWriteForecast> ComputeForecasts()
    {
        var now = _time.GetUtcNow();
        // Only running measurements with a non-null writer status are kept; this map becomes the
        // previous snapshot for the next poll.
        var currentDriveRootByStatus = _measurementPool.List.Items
            .Where(measurement => measurement.State == MeasurementState.Running)
            .Select(measurement => (Measurement: measurement, Status: measurement.FileWriterStatus))
            .Where(pair => pair.Status != null)
            .ToDictionary(pair => pair.Measurement, pair => pair.Status!);

        var forecasts = new List<DriveFileWriteForecast>();
        var driveWarningStateByRoot = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Drive roots differing only in letter case are grouped as one drive.
        foreach (var driveGroup in currentDriveRootByStatus.GroupBy(
                     kvp => kvp.Value.DriveRoot,
                     StringComparer.OrdinalIgnoreCase))
        {
            var driveRoot = driveGroup.Key;
            var writerRates = driveGroup
                .Where(statusByMeasurement => _previousStatusByMeasurement.ContainsKey(statusByMeasurement.Key))
                .Select(statusByMeasurement => ComputeWriterRate(
                    statusByMeasurement.Key,
                    statusByMeasurement.Value,
                    now))
                .ToArray();
            // A drive whose measurements are all new this poll gets no forecast and no warning
            // entry.
            if (writerRates.Any() is false)
            {
                continue;
            }

            // For example, 3,000 and 2,000 B/s sum to 5,000 B/s; with 30,000,000 bytes free that
            // is 6,000 seconds, or 100 minutes.
            var driveWriteRate = writerRates.Sum(w => w.BytesPerSecond);
            var availableBytes = TryGetAvailableBytes(driveRoot);
            TimeSpan? remainingTime = null;
            // Unknown free space or a zero rate leaves remainingTime null, which also means no
            // warning.
            if (availableBytes.HasValue && driveWriteRate > 0)
            {
                var remainingSeconds = availableBytes.Value / driveWriteRate;
                // TimeSpan.FromSeconds throws beyond TimeSpan's range, which a tiny rate can
                // reach.
                if (remainingSeconds < TimeSpan.MaxValue.TotalSeconds)
                {
                    remainingTime = TimeSpan.FromSeconds(remainingSeconds);
                }
            }

            _warningStateByDrive.TryGetValue(driveRoot, out var wasWarning);
            var isWarning = remainingTime.HasValue
                            && (wasWarning
                                ? remainingTime.Value < _warningHysteresisThreshold
                                : remainingTime.Value < _warningThreshold);
            driveWarningStateByRoot[driveRoot] = isWarning;

            var forecast = new DriveFileWriteForecast(
                driveRoot,
                availableBytes,
                remainingTime,
                isWarning,
                writerRates);

            forecasts.Add(forecast);
        }

        // Committing only after every drive is processed keeps all rates in this poll measured
        // against the same previous poll.
        _previousTime = now;
        _previousStatusByMeasurement = currentDriveRootByStatus;
        _warningStateByDrive = driveWarningStateByRoot;

        // Keys are copied to an array because entries are removed during the loop.
        foreach (var measurement in _smoothedRateByMeasurement.Keys.ToArray())
        {
            if (currentDriveRootByStatus.ContainsKey(measurement) is false)
            {
                _smoothedRateByMeasurement.Remove(measurement);
            }
        }

        return forecasts;
    }

    private MeasurementFileWriteRateInfo ComputeWriterRate(
        IMeasurement measurement,
        FileWriterStatus status,
        DateTimeOffset now)
    {
        if (!_previousStatusByMeasurement.TryGetValue(measurement, out var previousStatus))
        {
            return new MeasurementFileWriteRateInfo(status.MeasurementName, 0);
        }

        var elapsedSeconds = (now - _previousTime).TotalSeconds;
        var bytesDelta = status.TotalBytes - previousStatus.TotalBytes;

        // A falling byte total reports the last smoothed rate, or 0 if none, and leaves the
        // average untouched.
        if (bytesDelta < 0)
        {
            if (_smoothedRateByMeasurement.TryGetValue(measurement, out var lastEmittedRate))
            {
                return new MeasurementFileWriteRateInfo(status.MeasurementName, lastEmittedRate);
            }

            return new MeasurementFileWriteRateInfo(status.MeasurementName, 0);
        }

        // For example, 5,000 bytes over 0.5 seconds gives 10,000 B/s; zero elapsed time gives 0.
        var instantaneousRate = elapsedSeconds > 0 ? (double)bytesDelta / elapsedSeconds : 0;

        // The first sample seeds the average; then a previous 1,000 B/s and a new 2,000 B/s give
        // 0.1·2,000 + 0.9·1,000 = 1,100 B/s.
        var smoothedRate = _smoothedRateByMeasurement.TryGetValue(measurement, out var previousSmoothed)
            ? _smoothingCoefficient * instantaneousRate + (1 - _smoothingCoefficient) * previousSmoothed
            : instantaneousRate;

        _smoothedRateByMeasurement[measurement] = smoothedRate;

        return new MeasurementFileWriteRateInfo(status.MeasurementName, Math.Max(0, smoothedRate));
    }

    internal long? TryGetAvailableBytes(string driveRoot)
    {
        try
        {
            var driveInfo = _fileSystem.DriveInfo.New(driveRoot);
            var availableBytes = driveInfo.AvailableFreeSpace;
            // Clearing the mark lets a later failure on this drive be logged again.
            _driveInfoFailed.Remove(driveRoot);
            return availableBytes;
        }
        catch (Exception e)
        {
            if (!_driveInfoFailed.Contains(driveRoot))
            {
                _logger.LogTrace(e, "Could not get available space for drive {UserDriveRootPath}", driveRoot);
                _driveInfoFailed.Add(driveRoot);
            }

            return null;
        }
    }
}
