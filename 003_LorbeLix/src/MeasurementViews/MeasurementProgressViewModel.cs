/*
 * Converts a measurement's state and capture duration into progress-bar values for display. One
 * subscription switches between a 100 ms poll while the measurement is running and a single update
 * in any other state. A second subscription stores the target duration and run mode when the
 * measurement enters Running. Both subscriptions deliver on the main thread, and Dispose ends
 * them.
 */
#nullable disable
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.MeasurementViews;

public class MeasurementProgressViewModel : ReactiveObject, IDisposable
{
    private readonly CompositeDisposable _cleanup = new();

    private readonly IMeasurement _measurement;
    /// <summary>
    /// Target duration in picoseconds, taken from the configuration each time the measurement
    /// enters Running.
    /// </summary>
    private long _totalDuration;
    private RunMode _runMode;
    private string _countdown = string.Empty;
    private bool _isIndeterminate;
    private double _progress;
    private string _countup = string.Empty;
    /// <summary>
    /// Used to round the remaining time up to whole seconds.
    /// </summary>
    private const long _secondInPs = 1_000_000_000_000L;

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set => this.RaiseAndSetIfChanged(ref _isIndeterminate, value);
    }

    public double Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    public string Countdown
    {
        get => _countdown;
        set => this.RaiseAndSetIfChanged(ref _countdown, value);
    }

    public string Countup
    {
        get => _countup;
        private set => this.RaiseAndSetIfChanged(ref _countup, value);
    }

    public MeasurementProgressViewModel(IMeasurement measurement)
    {
        this._measurement = measurement;
        // Polling measurement time 10 times per second while running, once otherwise.
        this.WhenAnyValue(vm => vm._measurement.State)
            .DistinctUntilChanged()
            .Select(state =>
            {
                return state switch
                {
                    MeasurementState.Running =>
                        // Determine how often to poll the measurement.
                        Observable.Timer(TimeSpan.Zero, _progressUpdateInterval)
                            .Select(_ => Unit.Default),
                    _ => Observable.Return(Unit.Default)
                };
            })
            .Switch()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Do(_ => this.UpdateProgress())
            .Subscribe(
                _ => { },
                ex => Context.Logger.LogError(ex, "UpdateProgress, NOK"))
            .DisposeWith(this._cleanup);

        // Update progress display immediately when the state changes.
        this.WhenAnyValue(vm => vm._measurement.State)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(state =>
            {
                if (state == MeasurementState.Running)
                {
                    _totalDuration = this._measurement.Configuration.StartForDuration.Value;
                    _runMode = this._measurement.Configuration.RunMode;
                    // An infinite run has no end point, so the bar shows activity instead of a
                    // fraction.
                    IsIndeterminate = _runMode == RunMode.Infinite;
                }
                else
                {
                    IsIndeterminate = false;
                }
            })
            .DisposeWith(this._cleanup);
    }

    public void Dispose()
    {
        this._cleanup.Dispose();
    }

    private void UpdateProgress()
    {
        var duration = this._measurement.CaptureDuration;
        this.Countup = "Capture duration " + TimeFormatter.PicosecondsToShortString(duration);

        if (_runMode == RunMode.Infinite)
        {
            this.Countdown = string.Empty;
            this.Progress = 0;
        }
        else
        {
            // Adding one second minus one picosecond makes a whole-second display show the
            // ceiling. For example, 2.3 s remaining is passed as just under 3.3 s and reads as 3 s
            // instead of 2 s.
            this.Countdown = TimeFormatter.PicosecondsToShortString(this._totalDuration - duration + _secondInPs - 1);
            // Percentage of the target. For example, 30 s captured out of 120 s gives 25.
            Progress = duration / (double)this._totalDuration * 100;
        }
    }
    private static readonly TimeSpan _progressUpdateInterval = TimeSpan.FromMilliseconds(100); // 10Hz
}
