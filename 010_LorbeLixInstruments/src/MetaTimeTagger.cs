/*
 * Tracks one time-tagger instrument from discovery through selection to runtime monitoring. Before
 * a device is chosen, a one-shot discovery timer rescans the attached serial numbers about every
 * four seconds under a semaphore and turns the changes into an observable list of device flavors.
 * SelectDevice opens one flavor, sets up a shared settings-pull ticker, starts a one-second
 * watchdog that polls overflows and reference-clock lock, and then stops further discovery.
 * Backend events update connection and clock state from other threads. The device-backed
 * properties assert that a device is present, so they are only meaningful after SelectDevice.
 */
using System.ComponentModel;
using System.IO.MemoryMappedFiles;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DynamicData;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;
using ElriVik.TimeTagger;
using Timer = System.Timers.Timer;

namespace LorbeLix.Instruments;

using TimeTagger = ElriVik.TimeTagger.TimeTagger;

public class MetaTimeTagger : NotifierPropertyChanged, IMetaTimeTagger
{
    /// <summary>
    /// Static, so every instance uses this one lock to guard its initial-scan flag.
    /// </summary>
    private static readonly object _initialScanCompletedLock = new();
    private readonly ILogger<Context> _logger = Context.Logger;
    /// <summary>
    /// A count of one lets only one holder in at a time: Scan, RefreshDeviceList and
    /// SuppressDeviceDiscoveryAsync all take it.
    /// </summary>
    private readonly SemaphoreSlim _discoverySemaphore = new(1);

    /// <summary>
    /// Scan replaces this source each time; cancelling it stops the adding loop of the scan that is
    /// running.
    /// </summary>
    private CancellationTokenSource? _discoveryCancellationTokenSource = new();
    /// <summary>
    /// AutoReset is off, so the timer fires once; the handler restarts it only after a scan
    /// finishes, so scans never overlap.
    /// </summary>
    private readonly Timer _deviceDiscoveryTimer = new() { Interval = 4000, AutoReset = false };
    /// <summary>
    /// Also one-shot; the handler restarts it after each successful poll.
    /// </summary>
    private readonly Timer _watchdogTimer = new() { Interval = 1000, AutoReset = false };

    private bool _disposed;
    /// <summary>
    /// Stored as an int so that Interlocked can read and write it atomically.
    /// </summary>
    private int _readyToStartMeasurements;
    private string? _serialNumber;
    private RealDeviceState _realDeviceState;
    private long _overflowCount;
    private int _activeMeasurementCount;
    private SoftwareClockStatus _softwareClockStatus;
    private bool? _areLedsEnabled;
    private bool _initialScanCompleted;

    /// <summary>
    /// Serial numbers already turned into flavors, including every license serial of a synchronizer
    /// group; each sorted scan result is compared against this list.
    /// </summary>
    private readonly List<string> _deviceSerialNumbers = [];
    private readonly SourceList<ILocalDeviceFlavor> _availableDeviceFlavors = new();
    /// <summary>
    /// Number of outstanding suppression handles; any value above zero makes ScanInner return
    /// before scanning.
    /// </summary>
    private int _discoverySuppressions;
    private IDisposable? _tickerConnection;
    /// <summary>
    /// Null until SelectDevice publishes it, so reading SettingsPullTicker before then throws.
    /// </summary>
    private IConnectableObservable<Unit>? _settingsPullTicker;

    public MetaTimeTagger()
    {
        AvailableDeviceFlavors = _availableDeviceFlavors.AsObservableList<ILocalDeviceFlavor>();
        InputMonitor = new InputMonitor(this);

        Backend.DeviceDisconnected += (_, _) =>
        {
            if (Device == null)
                return;
            RealDeviceState = RealDeviceState.Disconnected;
        };
        Backend.DeviceReconnected += (_, e) =>
        {
            // Reconnects that arrive before any device is selected are ignored, because the
            // property setters below assert that Device is set.
            if (Device == null)
                return;
            if (SerialNumber != e.SerialNumber)
                _logger.LogCritical(
                    "Seems that device with different S/N is connected, results might be unpredictable (old S/N: {SerialNumber}, new S/N: {e.SerialNumber})",
                    SerialNumber, e.SerialNumber);

            SerialNumber = e.SerialNumber;
            RealDeviceState = RealDeviceState.Connected;
        };

        // Both clock events recompute the status from the device instead of assuming locked or
        // unlocked.
        Backend.SoftwareClockLocked += (_, _) => SoftwareClockStatus = GetSoftwareClockStatus();
        Backend.SoftwareClockLockLost += (_, _) => SoftwareClockStatus = GetSoftwareClockStatus();

        _deviceDiscoveryTimer.Elapsed += _deviceDiscoveryTimer_Elapsed;
        _watchdogTimer.Elapsed += _watchdogTimer_Elapsed;
    }

    public IDeviceFlavor Flavor { get; private set; } = null!;
    public TimeTaggerBase Device { get; private set; } = null!;
    public bool IsDeviceAutoSelected { get; set; }
    public bool Virtual => Flavor is IDeviceFlavor.IVirtual;
    public bool Network => Flavor is IDeviceFlavor.IRemote;
    public bool Merger => Flavor is IDeviceFlavor.IComposite;
    public bool UsesEthernetLink => Flavor is ILocalDeviceFlavor { EthernetLink: not null };
    /// <summary>
    /// True for every flavor except a licensed TTX model.
    /// </summary>
    public bool NoImpedanceSwitch => Flavor is not IDeviceFlavor.IHasLicense { Model: Model.TTX };

    public bool ReadyToStartMeasurements
    {
        // Exchanging 1 for 1 never changes the value, so this is simply an atomic read.
        get => Interlocked.CompareExchange(ref _readyToStartMeasurements, 1, 1) == 1;
        set => Interlocked.Exchange(ref _readyToStartMeasurements, value ? 1 : 0);
    }

    /// <summary>
    /// Each getter and setter asserts through Checker that a device is selected, and the setter
    /// raises PropertyChanged under the calling property's name.
    /// </summary>
    public string? SerialNumber { get => GetDeviceProperty(_serialNumber); private set => SetDeviceProperty(ref _serialNumber, value); }
    public RealDeviceState RealDeviceState { get => GetDeviceProperty(_realDeviceState); private set => SetDeviceProperty(ref _realDeviceState, value); }
    public long OverflowCount { get => GetDeviceProperty(_overflowCount); private set => SetDeviceProperty(ref _overflowCount, value); }
    public int ActiveMeasurementCount { get => GetDeviceProperty(_activeMeasurementCount); set => SetDeviceProperty(ref _activeMeasurementCount, value); }
    public SoftwareClockStatus SoftwareClockStatus { get => GetDeviceProperty(_softwareClockStatus); private set => SetDeviceProperty(ref _softwareClockStatus, value); }

    /// <summary>
    /// Access mode for the local device server. <see langword="null"/> if device is not of type <see cref="ILocalDeviceFlavor"/>.
    /// </summary>
    public AccessMode? ServerAccessMode => (Device as TimeTagger)?.getServerMode();

    /// <summary>
    /// Serves as a cache of the actual LED status since disabling LEDs can be very slow.
    /// </summary>
    public bool AreLedsEnabled
    {
        // nullable conversion, defaults to false
        get => Convert.ToBoolean(_areLedsEnabled);
        set
        {
            // A null cache never equals a bool, so the first assignment always reaches the device,
            // even when it is false.
            if (_areLedsEnabled == value)
                return;

            if (Device is TimeTagger real)
            {
                var operation = value ? "Enabling LEDs" : "Disabling LEDs";
                _logger.LogTrace("{operation}...", operation);
                // The message is passed as a factory, so the text is built only when Safe.Call
                // uses it.
                Safe.Call(() => real.disableLEDs(!value), () => operation + ", NOK.");
            }

            _areLedsEnabled = value;
            NotifyPropertyChanged();
        }
    }

    public IObservableList<ILocalDeviceFlavor> AvailableDeviceFlavors { get; }

    public bool InitialScanCompleted
    {
        get { lock (_initialScanCompletedLock) return _initialScanCompleted; }
        private set { lock (_initialScanCompletedLock) _initialScanCompleted = value; }
    }

    /// <summary>
    /// A volatile read lets the timer thread see increments made on other threads.
    /// </summary>
    private bool IsDeviceDiscoverySuppressed => Volatile.Read(in _discoverySuppressions) > 0;

    /// <summary>
    /// Suppresses device discovery until the returned IDisposable is disposed.
    /// </summary>
    public async Task<IDisposable> SuppressDeviceDiscoveryAsync()
    {
        // Incrementing first means any scan that starts later returns early. Taking and releasing
        // the semaphore then waits for a scan already in progress to finish, so no device is added
        // after this method returns.
        Interlocked.Increment(ref _discoverySuppressions);
        await _discoverySemaphore.WaitAsync().ConfigureAwait(false);
        _discoverySemaphore.Release();
        return Disposable.Create(() => Interlocked.Decrement(ref _discoverySuppressions));
    }

    public InputMonitor InputMonitor { get; }

    /// <summary>
    /// Publishes Unit ticks every <see cref="SettingsPullInterval"/> while a local TimeTagger device is active,
    /// or a single Unit on activation for non-active devices (e.g., standard local non-exclusive device or virtual).
    /// </summary>
    public IObservable<Unit> SettingsPullTicker => _settingsPullTicker ?? throw Checker.NewWrongPlaceException();

    internal static readonly TimeSpan SettingsPullInterval = TimeSpan.FromSeconds(1);

    public void StartDeviceDiscovery()
    {
        // The first scan runs on the caller's thread, so the list is already filled when
        // InitialScanCompleted turns true.
        Scan();
        InitialScanCompleted = true;
        _deviceDiscoveryTimer.Start();
    }

    public async Task RefreshDeviceList()
    {
        // Cancelling before waiting makes a running scan leave its adding loop and release the
        // semaphore sooner.
        _discoveryCancellationTokenSource?.Cancel();

        await _discoverySemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Emptying both lists makes the next scan treat every attached device as newly added.
            _deviceSerialNumbers.Clear();
            _availableDeviceFlavors.Clear();

            // Stop followed by Start restarts the four-second wait from now.
            _deviceDiscoveryTimer.Stop();
            _deviceDiscoveryTimer.Start();
        }
        finally
        {
            _discoverySemaphore.Release();
        }
    }

    public void SelectDevice(IDeviceFlavor flavor)
    {
        Flavor = flavor;
        // The device is opened before the state properties are assigned, because their setters
        // assert that Device is not null.
        Device = flavor.OpenDevice();
        SerialNumber = (flavor as IDeviceFlavor.IHasSerialNumber)?.SerialNumber;
        RealDeviceState = flavor is VirtualDeviceFlavor
            ? RealDeviceState.NotFound
            : RealDeviceState.Connected;

        // Network devices tick every second and the sequence completes once isConnected reports
        // false. Local devices watch ServerAccessMode changes, starting from the current mode:
        // Control or SynchronousControl switches to a one-second interval, and any other mode
        // gives a single tick, with Switch dropping the previous interval. All other devices give
        // one tick.
        var remoteTicker = Device is TimeTaggerNetwork network
            ? Observable.Interval(SettingsPullInterval).TakeWhile(_ => network.isConnected())
            : Device is TimeTagger
                ? Observable.Select(
                        Observable.StartWith(
                            Observable.Select(
                                Observable.Where(
                                    Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                                        h => PropertyChanged += h, h => PropertyChanged -= h),
                                    x => x.EventArgs.PropertyName == nameof(ServerAccessMode)),
                                _ => ServerAccessMode),
                            new[] { ServerAccessMode }),
                        mode => mode is AccessMode.Control or AccessMode.SynchronousControl)
                    .Select(active => active ? Observable.Interval(SettingsPullInterval) : Observable.Return(0L))
                    .Switch()
                : Observable.Return(0L);

        // Publish and Connect make the ticker hot, so every subscriber shares one timer; ticks
        // emitted before a subscriber joins are not replayed to it.
        _settingsPullTicker = remoteTicker
            .Select(_ => Unit.Default)
            .Publish();
        _tickerConnection = _settingsPullTicker.Connect();

        // The watchdog starts only after Device is set, because GetOverflows hits Checker when no
        // device matches.
        _watchdogTimer.Start();
        InitializeSelectedDevice();

        if (flavor is not IDeviceFlavor.IRemote)
        {
            var cancellationToken = Context.CancelOnExitCancellationTokenSource.Token;
            // The input monitor runs on the thread pool until the exit token fires; a fault is
            // routed to Checker, and the task is registered so that shutdown waits for it.
            var monitorTask = Task.Run(() => InputMonitor.Run(cancellationToken), cancellationToken);
            monitorTask.ContinueWith(task => Checker.ShouldNotBeHere(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
            Context.TasksToWaitOnExit.TryAdd(monitorTask, () => { }).MustBeTrue();
        }

        TT.setFrontend(FrontendType.Firefly);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
            return;

        if (disposing)
        {
            _tickerConnection?.Dispose();
            _watchdogTimer.Dispose();
            _deviceDiscoveryTimer.Dispose();
            // The null-conditional call covers the case where no device was ever selected.
            Device?.Dispose();
        }

        _disposed = true;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void InitializeSelectedDevice()
    {
        // The block size is applied only when the context configures one.
        if (InstrumentsContext.StreamBlockSize is { } size)
            SetStreamBlockSize(size.maxEventsPerBlock, size.maxNumberOfBlocks);
    }

    private void SetStreamBlockSize(int maxEvents, int maxLatency)
    {
        var functionCall = $"{nameof(TimeTagger.setStreamBlockSize)}({maxEvents}, {maxLatency})";
        // Non-TimeTagger devices such as virtual or network ones only get a warning, and nothing
        // is sent.
        if (Device is not TimeTagger device)
        {
            _logger.LogWarning("{FunctionCall}: ignored, requires a non-virtual device.", functionCall);
        }
        else
        {
            try
            {
                device.setStreamBlockSize(maxEvents, maxLatency);
            }
            catch (Exception e)
            {
                _logger.LogWarning("{FunctionCall}: NOK, {Message}", functionCall, e.Message);
                return;
            }

            _logger.LogInformation("{FunctionCall}: OK.", functionCall);
        }
    }

    private long GetOverflows()
    {
        switch (Device)
        {
            // The network case comes before the general source case so that remote devices report
            // their client-side counter.
            case TimeTaggerNetwork remote:
                return remote.getOverflowsClient();
            case TimeTaggerSource device:
                return device.getOverflows();
            default:
                Checker.ShouldNotBeHere();
                // Any unmatched device type yields long.MaxValue after the Checker call.
                return long.MaxValue;
        }
    }

    public void ClearOverflows()
    {
        switch (Device)
        {
            case TimeTaggerNetwork remote:
                remote.clearOverflowsClient();
                break;
            case TimeTaggerSource device:
                device.clearOverflows();
                break;
            default:
                Checker.ShouldNotBeHere();
                break;
        }
    }

    private SoftwareClockStatus GetSoftwareClockStatus()
    {
        if (Device == null)
        {
            Checker.ShouldNotBeHere();
            return SoftwareClockStatus.None;
        }

        var refClock = Device.getReferenceClockState();
        // The arms are tried in order, so a disabled clock reports None whatever its is_locked
        // value is.
        return refClock switch
        {
            { enabled: false } => SoftwareClockStatus.None,
            { is_locked: false } => SoftwareClockStatus.NotLocked,
            { is_locked: true } => SoftwareClockStatus.Locked
        };
    }

    public void StartServer(AccessMode accessMode, int[] channels, uint port)
    {
        CallRealDeviceMethod(dev => dev.startServerSafe(accessMode, channels, port));
        // This notification makes the local ticker read the new mode and, for a control mode,
        // begin one-second ticks.
        NotifyPropertyChanged(nameof(ServerAccessMode));
    }

    public void StopServer()
    {
        CallRealDeviceMethod(dev =>
        {
            // Asserts that a server is running before stopping it.
            Checker.ShouldBe(dev.isServerRunning());
            dev.stopServer();
        });
    }

    public ICollection<string> ScanNetworkDevices()
    {
        var list = TT.scanTimeTaggerServers();
        return list;
    }

    private void Scan()
    {
        // Wait until Disposition of instrument
        _discoverySemaphore.Wait();
        try
        {
            // Cancel currently running scan additions
            _discoveryCancellationTokenSource?.Cancel();
            // Each scan gets its own source, so a later RefreshDeviceList cancels only the scan
            // running at that moment.
            _discoveryCancellationTokenSource = new CancellationTokenSource();

            ScanInner(_discoveryCancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan ends quietly; other exceptions go to Checker, and the finally block
            // always releases the semaphore.
            return;
        }
        catch (Exception e)
        {
            Checker.ShouldNotBeHere(e);
        }
        finally
        {
            _discoverySemaphore.Release();
        }
    }

    private void ScanInner(CancellationToken token)
    {
        // Discovery runs only while no device is selected.
        Checker.ShouldBe(Device == null);
        if (IsDeviceDiscoverySuppressed)
            return;

        var serialNumbers = TT.scanTimeTagger();
        // Sorting lets equal sets compare equal. For example, a scan returning B, A becomes A, B,
        // and if the known list is already A, B, nothing changes.
        Array.Sort(serialNumbers);
        if (serialNumbers.SequenceEqual(_deviceSerialNumbers))
            return;

        // Example: known A, B and scanned B, C give removed A and added C.
        var removed = _deviceSerialNumbers.Except(serialNumbers).ToList();
        var added = serialNumbers.Except(_deviceSerialNumbers).ToList();

        token.ThrowIfCancellationRequested();
        foreach (var serialNumber in added)
        {
            token.ThrowIfCancellationRequested();

            // This can happen for configured TTX0 groups: the synchronizer iterates over openChanels() to enumerate sync devices
            if (_deviceSerialNumbers.Contains(serialNumber))
                return;

            var flavor = DeviceFlavorFactory.CreateDeviceFlavor(serialNumber);
            _availableDeviceFlavors.Add(flavor);
            // A synchronizer flavor records all of its license serials, so its member devices are
            // not listed again as separate flavors.
            if (flavor is LocalDeviceFlavor { IsUsingSynchronizer: true } sync)
                foreach (var license in sync.DeviceLicenses)
                    _deviceSerialNumbers.Add(license.SerialNumber);
            else
                _deviceSerialNumbers.Add(serialNumber);
        }

        foreach (var serialNumber in removed)
        {
            // Only a flavor whose own serial number matches is removed; with no match, the serial
            // stays in the known list.
            var device = _availableDeviceFlavors.Items.FirstOrDefault(device => device is IDeviceFlavor.IHasSerialNumber { SerialNumber: var sn } && sn == serialNumber);
            if (device != null)
            {
                _availableDeviceFlavors.Remove(device);
                _deviceSerialNumbers.Remove(serialNumber);
            }
        }
    }

    private void _deviceDiscoveryTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            // Once a device is selected, the handler returns without restarting the timer, so
            // discovery stops for good.
            if (Device != null)
                return;

            Scan();
            _deviceDiscoveryTimer.Start();
        }
        catch (Exception ex)
        {
            // make sure it crashes
            ThreadPool.QueueUserWorkItem(_ => throw new AggregateException("Unexpected exception in _deviceDiscoveryTimer_Elapsed", ex));
        }
    }

    private void _watchdogTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            OverflowCount = GetOverflows();
            SoftwareClockStatus = GetSoftwareClockStatus();
            // The timer restarts only after both reads succeed, which keeps polls from
            // overlapping.
            _watchdogTimer.Start();
        }
        catch (ShuttingDownException)
        {
            // During shutdown the watchdog stops quietly and is not restarted.
            return;
        }
        catch (Exception ex)
        {
            // make sure it crashes
            ThreadPool.QueueUserWorkItem(_ => throw new AggregateException("Unexpected exception in _watchdogTimer_Elapsed", ex));
        }
    }

    private T GetDeviceProperty<T>(T backingField)
    {
        // The assertion reports a missing device, but the cached value is still returned.
        Checker.ShouldBe(Device != null, "Device is not null");
        return backingField;
    }

    private void SetDeviceProperty<T>(ref T backingField, T newValue, [CallerMemberName] string? propertyName = null)
    {
        Checker.ShouldBe(Device != null, $"Device is not null");
        NotifyPropertyChanged(ref backingField, newValue, propertyName);
    }

    private void CallDeviceMethod(Action action)
    {
        if (Device == null)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        action();
    }

    private void CallRealDeviceMethod(Action<TimeTagger> action)
    {
        // Server operations need a local TimeTagger; any other device type goes to Checker and the
        // action is skipped.
        if (Device is not TimeTagger timeTagger)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        action(timeTagger);
    }
}
