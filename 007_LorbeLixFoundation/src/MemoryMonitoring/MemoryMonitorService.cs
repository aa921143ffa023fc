/*
 * Polls process memory every 15 seconds on a background task and publishes Normal or Critical
 * states through a BehaviorSubject. The 95 and 90 percent thresholds act as hysteresis between the
 * two states. Each iteration divides used commit by total page file, checks for a state change,
 * then logs a snapshot at most every five minutes. A state change logs at once and restarts that
 * five-minute window. Cancelling during the delay throws, which is caught and ends in a Flush.
 */
using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Foundation.MemoryMonitoring;

public sealed class MemoryMonitorService : IMemoryMonitorService
{
    private ILogger _logger;
    private readonly TimeSpan _monitorInterval;
    private readonly TimeSpan _logInterval;
    private const double _highMemoryThresholdPercent = 95.0; // Used memory percent to consider memory high
    private const double _normalMemoryThresholdPercent = 90.0; // Used memory percent to consider memory normal

    private Task? _worker;
    /// <summary>
    /// Hysteresis flag: set when usage reaches 95 percent, cleared only when it falls to 90 or
    /// below.
    /// </summary>
    private bool _isMemoryHigh;
    private readonly BehaviorSubject<SystemMemoryState> _memoryState;
    private readonly CancellationTokenSource _cts;
    private readonly CancellationToken _token;
    /// <summary>
    /// MinValue makes the first loop iteration log a snapshot at once.
    /// </summary>
    private DateTimeOffset _lastLogTime;
    private bool _isDisposed;

    public MemoryMonitorService(ILogger logger)
    {
        _logger = logger;
        _monitorInterval = TimeSpan.FromSeconds(15);
        _logInterval = TimeSpan.FromMinutes(5);
        // Only transitions are published, so subscribers keep receiving this placeholder until
        // usage first reaches 95 percent.
        _memoryState = new BehaviorSubject<SystemMemoryState>(new SystemMemoryState(
            SystemMemoryStatus.Normal,
            0,
            0,
            1
        ));
        _cts = new CancellationTokenSource();
        _token = _cts.Token;
        _lastLogTime = DateTimeOffset.MinValue;
    }

    public void Start()
    {
        // A second Start while the worker exists is ignored.
        if (_worker != null)
            return;
        _worker = Task.Run(RunAsync);
    }

    public IObservable<SystemMemoryState> MemoryState => _memoryState;

    public void Flush()
    {
        LogMemory(ProcessInfoProvider.GetMemoryInfo());
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        // Cancelling wakes the pending Task.Delay in RunAsync, whose catch then runs Flush.
        _cts.Cancel();
        _cts.Dispose();
        _worker = null;
        _memoryState.Dispose();
    }

    private async Task RunAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    ProcessInfoProvider.ProcessMemoryInfo memoryInfo = ProcessInfoProvider.GetMemoryInfo();
                    double usedMemoryPercent = CalculateUsedMemoryPercent(memoryInfo);
                    CheckMemoryState(memoryInfo, usedMemoryPercent);
                    LogMemoryIfNeeded(memoryInfo);
                }
                catch (Exception exception)
                {
                    // An unexpected failure is reported, and the service disposes itself, which
                    // ends monitoring.
                    Checker.ShouldNotBeHere(exception);
                    Dispose();
                    return;
                }

                await Task.Delay(_monitorInterval, _token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            Flush();
        }
    }

    private void CheckMemoryState(ProcessInfoProvider.ProcessMemoryInfo memoryInfo, double usedPercent)
    {
        // Example: 19 of 20 GB is 95 percent and switches to Critical; 18.5 GB (92.5 percent)
        // stays Critical; 18 GB (90 percent) returns to Normal.
        if (!_isMemoryHigh && usedPercent >= _highMemoryThresholdPercent)
        {
            _isMemoryHigh = true;
            // Resetting the timer puts the next periodic log five minutes after this transition
            // log.
            _lastLogTime = DateTimeOffset.UtcNow;
            _memoryState.OnNext(new SystemMemoryState(
                SystemMemoryStatus.Critical,
                usedPercent,
                memoryInfo.UsedCommitGb,
                memoryInfo.TotalPageFileGb
            ));
            LogMemory(memoryInfo);
        }
        else if (_isMemoryHigh && usedPercent <= _normalMemoryThresholdPercent)
        {
            _isMemoryHigh = false;
            _lastLogTime = DateTimeOffset.UtcNow;
            _memoryState.OnNext(new SystemMemoryState(
                SystemMemoryStatus.Normal,
                usedPercent,
                memoryInfo.UsedCommitGb,
                memoryInfo.TotalPageFileGb
            ));
            LogMemory(memoryInfo);
        }
    }

    private void LogMemory(ProcessInfoProvider.ProcessMemoryInfo memoryInfo)
    {
        try
        {
            _logger.LogDebug("Memory info: [{MemoryInfo}]", memoryInfo.ToString());
        }
        catch (Exception exception)
        {
            // Logging failures are reported but not rethrown, so the polling loop keeps running.
            Checker.ShouldNotBeHere(exception);
        }
    }

    private void LogMemoryIfNeeded(ProcessInfoProvider.ProcessMemoryInfo memoryInfo)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Example: after a log at time t, a sample at t plus 4:45 is skipped and one at t plus
        // 5:00 logs.
        if (now - _lastLogTime < _logInterval)
            return;
        LogMemory(memoryInfo);
        _lastLogTime = now;
    }

    private static double CalculateUsedMemoryPercent(ProcessInfoProvider.ProcessMemoryInfo memoryInfo)
    {
        // With a zero total, double division gives Infinity, which counts as critical, or NaN,
        // which matches neither threshold.
        return memoryInfo.UsedCommitGb * 100.0 / memoryInfo.TotalPageFileGb;
    }
}
