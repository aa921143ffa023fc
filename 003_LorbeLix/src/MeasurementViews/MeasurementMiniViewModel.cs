/*
 * Wraps one IMeasurement for a compact list item. It exposes whether the measurement is running as
 * a property derived from its State on the main thread. Its commands change the configuration,
 * forward start, stop, restart and delete to the measurement, or hand it to the
 * MeasurementPoolViewModel resolved through Splat's Locator. Start, stop and restart are enabled
 * by the measurement's CanStart, CanPause and CanRestart streams. Every command and subscription
 * is added to _cleanup, which Dispose releases in one call.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;

namespace LorbeLix.MeasurementViews;

public sealed class MeasurementMiniViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Empty collection expression; everything created in the constructor is added here so Dispose
    /// can tear it all down.
    /// </summary>
    private readonly CompositeDisposable _cleanup = [];
    private readonly ObservableAsPropertyHelper<bool> _measurementIsRunning;

    public MeasurementMiniViewModel(IMeasurement measurement)
    {
        Measurement = measurement;
        // Only MeasurementState.Running maps to true; every other state reads as false. Publishing
        // on the main scheduler keeps the bound view updates on the UI thread.
        _measurementIsRunning = this.WhenAnyValue(vm => vm.Measurement.State)
            .Select(state => state == MeasurementState.Running)
            .ToProperty(this, nameof(MeasurementIsRunning), scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);

        OpenMeasurementCommand = ReactiveCommand
            .Create(OpenMeasurement)
            .DisposeWith(_cleanup);

        ActivateMeasurementCommand = ReactiveCommand
            .Create(ActivateMeasurement)
            .DisposeWith(_cleanup);

        ToggleMeasurementCommand = ReactiveCommand
            .Create(ToggleMeasurement)
            .DisposeWith(_cleanup);

        DeleteMeasurementCommand = ReactiveCommand
            .Create(DeleteMeasurement)
            .DisposeWith(_cleanup);

        CloneMeasurementCommand = ReactiveCommand
            .Create(CloneMeasurement)
            .DisposeWith(_cleanup);

        StartMeasurementCommand = ReactiveCommand
            .Create(StartMeasurement, Measurement.CanStart.ObserveOn(RxSchedulers.MainThreadScheduler))
            .DisposeWith(_cleanup);

        StopMeasurementCommand = ReactiveCommand
            .Create(StopMeasurement, Measurement.CanPause.ObserveOn(RxSchedulers.MainThreadScheduler))
            .DisposeWith(_cleanup);

        RestartMeasurementCommand = ReactiveCommand
            .Create(RestartMeasurement, Measurement.CanRestart.ObserveOn(RxSchedulers.MainThreadScheduler))
            .DisposeWith(_cleanup);
    }

    public IMeasurement Measurement { get; }

    public bool MeasurementIsRunning => _measurementIsRunning.Value;

    /// <summary>
    /// Reads straight through to the configuration, so a value written by SetDisplayIndex is what
    /// this returns.
    /// </summary>
    public int DisplayIndex => Measurement.Configuration.DisplayIndex;

    public void SetDisplayIndex(int index)
    {
        Measurement.Configuration.DisplayIndex = index;
    }

    public ReactiveCommand<Unit, Unit> OpenMeasurementCommand { get; }
    public ReactiveCommand<Unit, Unit> ActivateMeasurementCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleMeasurementCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteMeasurementCommand { get; }
    public ReactiveCommand<Unit, Unit> StartMeasurementCommand { get; }
    public ReactiveCommand<Unit, Unit> StopMeasurementCommand { get; }
    public ReactiveCommand<Unit, Unit> RestartMeasurementCommand { get; }
    public ReactiveCommand<Unit, Unit> CloneMeasurementCommand { get; }

    public void Dispose()
    {
        _cleanup.Dispose();
    }

    /// <summary>
    /// Opens and activates first, then calls StartMeasurement directly, so the CanStart gate on
    /// StartMeasurementCommand is not consulted here.
    /// </summary>
    public void OpenAndStartMeasurement()
    {
        OpenMeasurement();
        StartMeasurement();
    }

    private void OpenMeasurement()
    {
        Measurement.Configuration.IsOpen = true;
        ActivateMeasurement();
    }

    private void ActivateMeasurement()
    {
        // The pool view model must be registered with Locator before this command runs.
        Locator.Current.GetService<MeasurementPoolViewModel>().NotNull().SelectActiveMeasurement(Measurement);
    }

    private void CloneMeasurement()
    {
        Locator.Current.GetService<MeasurementPoolViewModel>().NotNull().CloneMeasurement(Measurement.Configuration);
    }


    private void DeleteMeasurement()
    {
        var response = MessagingInteractions.ShowMessageBox(
            $"Are you sure you want to delete '{Measurement.Configuration.Name}'?", "Delete Measurement",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

        // Only an explicit true answer deletes; false or a null result from the message box both
        // cancel.
        if (response != true)
            return;

        Measurement.Delete();
    }

    private void StartMeasurement()
    {
        Measurement.Start(false);
    }

    private void StopMeasurement()
    {
        Measurement.Stop();
    }

    private void ToggleMeasurement()
    {
        // Flipping IsOpen also changes the toggle button's colour in the view, which binds to this
        // flag.
        Measurement.Configuration.IsOpen = !Measurement.Configuration.IsOpen;
    }

    private void RestartMeasurement()
    {
        Measurement.Restart();
    }
}
