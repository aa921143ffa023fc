/*
 * Wraps a single time-tagger device. Until a device is selected, a one-shot 4-second timer re-arms
 * itself after each scan, diffing the scanned serial numbers against `_deviceSerialNumbers` and
 * updating the observable flavor list. Scan and RefreshDeviceList share a semaphore. SelectDevice
 * opens the chosen flavor, builds a published settings-pull ticker shaped by the device kind,
 * starts a 1-second watchdog that refreshes overflow count and clock status, and runs the input
 * monitor for non-remote flavors. Once Device is set, the discovery timer handler returns without
 * re-arming, so scanning stops. Backend events keep connection state, serial number and clock
 * status current.
 */
using DynamicData;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;
using ElriVik.TimeTagger;
using Model = ElriVik.TimeTagger.Model;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Timers;

namespace LorbeLix.Instruments;

public class MetaTimeTagger : NotifierPropertyChanged, IDisposable, IMetaTimeTagger {
    private readonly ILogger<Context> _logger = Context.Logger;

    private bool _disposed;

    /// <summary>
    /// A count of 1 serializes Scan and RefreshDeviceList, so the serial list and flavor list are
    /// never changed by both at once.
    /// </summary>
    private readonly SemaphoreSlim _discoverySemaphore = new(1);

    /// <summary>
    /// Replaced on every Scan. Cancelling it from RefreshDeviceList makes a running ScanInner throw
    /// OperationCanceledException at its next check, and Scan swallows that.
    /// </summary>
    private CancellationTokenSource _discoveryCancellationTokenSource = new();

    /// <summary>
    /// AutoReset is false, so the Elapsed handler re-arms it only after a scan finishes; scans
    /// never overlap and stop once a device is selected.
    /// </summary>
    private readonly System.Timers.Timer _deviceDiscoveryTimer = new() { Interval = 4000, AutoReset = false };

    /// <summary>
    /// One-shot too: the handler re-arms it only after a poll succeeds, so a poll that throws ends
    /// polling.
    /// </summary>
    private readonly System.Timers.Timer _watchdogTimer = new() { Interval = 1000, AutoReset = false };

    /// <summary>
    /// Serials already represented by a flavor. For a synchronizer flavor it holds each license
    /// serial instead of the scanned one.
    /// </summary>
    private readonly List<string> _deviceSerialNumbers = [];

    /// <summary>
    /// Held as an int so Interlocked can read and write it atomically; 1 means true.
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
    /// Static, so this lock is shared by all instances.
    /// </summary>
    private static readonly object _initialScanCompletedLock = new();

    private static readonly TimeSpan _settingsPullInterval = TimeSpan.FromSeconds(1);
    private IDisposable? _tickerConnection;
    /// <summary>
    /// Null until SelectDevice, so reading SettingsPullTicker earlier throws.
    /// </summary>
    private System.Reactive.Subjects.IConnectableObservable<Unit>? _settingsPullTicker;

    private readonly SourceList<ILocalDeviceFlavor> _availableDeviceFlavors = new();

    public IDeviceFlavor? Flavor { get; private set; }

    public TimeTaggerBase? Device { get; private set; }

    public bool IsDeviceAutoSelected { get; set; }

    public bool Virtual => Flavor is IDeviceFlavor.IVirtual;

    public bool Network => Flavor is IDeviceFlavor.IRemote;

    public bool Merger => Flavor is IDeviceFlavor.IComposite;

    public bool UsesEthernetLink => Flavor is ILocalDeviceFlavor { EthernetLink: not null };

    /// <summary>
    /// True for every flavor except a licensed TTX, including when Flavor is null.
    /// </summary>
    public bool NoImpedanceSwitch => Flavor is not IDeviceFlavor.IHasLicense { Model: Model.TTX };

    public bool ReadyToStartMeasurements {
        // Comparing 1 with 1 and writing 1 leaves the field unchanged, so this is just an atomic
        // read.
        get => Interlocked.CompareExchange(ref _readyToStartMeasurements, 1, 1) == 1;
        set => Interlocked.Exchange(ref _readyToStartMeasurements, value ? 1 : 0);
    }

    /// <summary>
    /// These device-backed wrappers assert that a device is selected on every get and set.
    /// </summary>
    public string? SerialNumber { get => GetDeviceProperty(_serialNumber); private set => SetDeviceProperty(ref _serialNumber, value); }

    public RealDeviceState RealDeviceState { get => GetDeviceProperty(_realDeviceState); private set => SetDeviceProperty(ref _realDeviceState, value); }

    public long OverflowCount { get => GetDeviceProperty(_overflowCount); private set => SetDeviceProperty(ref _overflowCount, value); }

    public int ActiveMeasurementCount { get => GetDeviceProperty(_activeMeasurementCount); set => SetDeviceProperty(ref _activeMeasurementCount, value); }

    public SoftwareClockStatus SoftwareClockStatus { get => GetDeviceProperty(_softwareClockStatus); private set => SetDeviceProperty(ref _softwareClockStatus, value); }

    /// <summary>
    /// Null when Device is not a TimeTagger.TimeTagger.
    /// </summary>
    public AccessMode? ServerAccessMode => (Device as TimeTagger.TimeTagger)?.getServerMode();

    public bool AreLedsEnabled {
        // Convert.ToBoolean of a null bool? is false, so this reads false until first set.
        get => Convert.ToBoolean(_areLedsEnabled);
        set {
            // Skips only when a value was already stored and is equal; the first assignment always
            // reaches the device, even for false.
            if (_areLedsEnabled is { } x && x == value)
                return;
            if (Device is TimeTagger.TimeTagger real) {
                var operation = value ? "Enabling LEDs" : "Disabling LEDs";
                _logger.LogTrace("{operation}...", operation);
                // The device call takes a "disable" flag, hence the negation; the second lambda
                // builds the message text.
                Safe.Call(
                    () => real.disableLEDs(!value),
                    () => $"{operation}, NOK.");
            }
            // The cached value and notification are updated even when Device is not a real
            // TimeTagger.
            _areLedsEnabled = value;
            NotifyPropertyChanged();
        }
    }

    public IObservableList<ILocalDeviceFlavor> AvailableDeviceFlavors { get; }

    public bool InitialScanCompleted {
        get {
            lock (_initialScanCompletedLock) {
                return _initialScanCompleted;
            }
        }

        private set {
            lock (_initialScanCompletedLock) {
                _initialScanCompleted = value;
            }
        }
    }

    public bool LicenseUpdateInProgress { get; set; }

    public InputMonitor InputMonitor { get; }

    public IObservable<Unit> SettingsPullTicker => _settingsPullTicker
        ?? throw Checker.NewWrongPlaceException(nameof(SettingsPullTicker));

    public MetaTimeTagger() {

        AvailableDeviceFlavors = _availableDeviceFlavors.AsObservableList();

        InputMonitor = new(this);

        // Connection events are ignored while no device is selected, since the property setters
        // assert a device.
        Backend.DeviceDisconnected += (_, _) => {
            if (Device == null) {
                return;
            }
            RealDeviceState = RealDeviceState.Disconnected;
        };
        Backend.DeviceReconnected += (_, e) => {
            if (Device == null) {
                return;
            }
            // A different serial on reconnect is only logged; SerialNumber then follows the newly
            // connected device.
            if (SerialNumber != e.SerialNumber) {
                _logger.LogCritical("Seems that device with different S/N is connected, results might be unpredictable (old S/N: {SerialNumber}, new S/N: {e.SerialNumber})", SerialNumber, e.SerialNumber);
            }
            SerialNumber = e.SerialNumber;
            RealDeviceState = RealDeviceState.Connected;
        };
        // Both clock events re-read the state from the device rather than deriving it from the
        // event.
        Backend.SoftwareClockLocked += (_, _) => {
            SoftwareClockStatus = GetSoftwareClockStatus();
        };
        Backend.SoftwareClockLockLost += (_, _) => {
            SoftwareClockStatus = GetSoftwareClockStatus();
        };

        _deviceDiscoveryTimer.Elapsed += _deviceDiscoveryTimer_Elapsed;
        _watchdogTimer.Elapsed += _watchdogTimer_Elapsed;
    }

    /// <summary>
    /// The first scan runs synchronously on the caller's thread, so InitialScanCompleted only turns
    /// true after one scan has been attempted.
    /// </summary>
    public void StartDeviceDiscovery() {
        Scan();
        InitialScanCompleted = true;
        _deviceDiscoveryTimer.Start();
    }

    public async Task RefreshDeviceList() {
        // Cancelling first lets a running scan abandon early and release the semaphore sooner.
        _discoveryCancellationTokenSource?.Cancel();
        await _discoverySemaphore.WaitAsync().ConfigureAwait(false);
        try {
            // Emptying both lists makes the next scan treat every attached device as new and
            // create fresh flavors.
            _deviceSerialNumbers.Clear();
            _availableDeviceFlavors.Clear();
            // Stop then Start restarts the full 4-second interval before the next scan.
            _deviceDiscoveryTimer.Stop();
            _deviceDiscoveryTimer.Start();
        } finally {
            _discoverySemaphore.Release();
        }
    }

    public void SelectDevice(IDeviceFlavor flavor) {
        // Flavor and Device are set before the device-backed properties, because those setters
        // assert that Device is not null.
        Flavor = flavor;
        Device = flavor.OpenDevice();
        SerialNumber = (flavor as IDeviceFlavor.IHasSerialNumber)?.SerialNumber;
        // A virtual flavor reports NotFound; any other flavor starts as Connected.
        RealDeviceState = flavor is VirtualDeviceFlavor ? RealDeviceState.NotFound : RealDeviceState.Connected;

        IObservable<long> ticker1;
        switch (Device) {
            case TimeTaggerNetwork network:
                // Ticks every second while connected. TakeWhile completes the ticker at the first
                // tick after disconnection, and it never resumes.
                ticker1 = Observable.Interval(_settingsPullInterval).TakeWhile(_ => network.isConnected());
                break;
            case TimeTagger.TimeTagger:
                // Follows ServerAccessMode change notifications, starting with the current value.
                // It ticks every second while the mode is Control or SynchronousControl and
                // otherwise emits a single 0. Switch drops the previous interval whenever the mode
                // changes.
                ticker1 = Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(h => PropertyChanged += h, h => PropertyChanged -= h)
                    .Where(x => x.EventArgs.PropertyName == nameof(ServerAccessMode))
                    .Select(_ => ServerAccessMode).StartWith(ServerAccessMode)
                    .Select(mode => mode is AccessMode.Control or AccessMode.SynchronousControl)
                    .Select(active => active ? Observable.Interval(_settingsPullInterval) : Observable.Return(0L))
                    .Switch();
                break;
            default:
                // Any other device kind gets exactly one tick.
                ticker1 = Observable.Return(0L);
                break;
        }
        // Publish shares one underlying subscription among all subscribers. Connect starts it
        // right away, and the connection is disposed in Dispose.
        _settingsPullTicker = ticker1.Select(_ => Unit.Default).Publish();
        _tickerConnection = _settingsPullTicker.Connect();

        _watchdogTimer.Start();

        InitializeSelectedDevice();
        if (flavor is not IDeviceFlavor.IRemote) {
            var token = Context.CancelOnExitCancellationTokenSource.Token;
            // Runs the input monitor on its own task with the app-exit token. Faults are logged,
            // and the task is registered so that shutdown waits for it.
            var monitorTask = Task.Factory.StartNew(() => InputMonitor.Run(token), token);
            monitorTask.ContinueWith(
                task => _logger.LogCritical(task.Exception, "Input monitor failed"),
                TaskContinuationOptions.OnlyOnFaulted);
            Context.TasksToWaitOnExit.TryAdd(monitorTask, () => { }).MustBeTrue();
        }

        TT.setFrontend(FrontendType.Compatible);
    }

    /// <summary>
    /// Standard dispose pattern: only the managed branch releases the ticker, both timers and the
    /// device. A second call does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (!_disposed) {
            if (disposing) {
                _tickerConnection?.Dispose();
                _watchdogTimer.Dispose();
                _deviceDiscoveryTimer.Dispose();
                Device?.Dispose();
            }
            _disposed = true;
        }
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void InitializeSelectedDevice() {
        // Applies the block size only when InstrumentsContext supplies a (maxEvents, maxLatency)
        // pair.
        if (InstrumentsContext.StreamBlockSize is var (maxEvents, maxLatency)) {
            SetStreamBlockSize(maxEvents, maxLatency);
        }
    }

    private void SetStreamBlockSize(int maxEvents, int maxLatency) {
        var functionCall = $"{nameof(TimeTagger.TimeTagger.setStreamBlockSize)}({maxEvents}, {maxLatency})";

        // Virtual and network devices cannot take this setting, so it is logged as a warning and
        // skipped.
        if (Device is not TimeTagger.TimeTagger real) {
            _logger.LogWarning("{FunctionCall}: ignored, requires a non-virtual device.", functionCall);
            return;
        }

        // A failure is logged as a warning and not rethrown, so device selection continues.
        try {
            real.setStreamBlockSize(maxEvents, maxLatency);
        } catch (Exception ex) {
            _logger.LogWarning("{FunctionCall}: NOK, {Message}", functionCall, ex.Message);
            return;
        }

        _logger.LogInformation("{FunctionCall}: OK.", functionCall);
    }

    /// <summary>
    /// Network devices report client-side overflows. If Device is neither kind, this returns
    /// long.MaxValue after Checker.ShouldNotBeHere.
    /// </summary>
    private long GetOverflows() {
        switch (Device) {
            case TimeTaggerNetwork network:
                return network.getOverflowsClient();
            case TimeTaggerSource source:
                return source.getOverflows();
        }
        Checker.ShouldNotBeHere();
        return long.MaxValue;
    }

    public void ClearOverflows() {
        switch (Device) {
            case TimeTaggerNetwork network:
                network.clearOverflowsClient();
                break;
            case TimeTaggerSource source:
                source.clearOverflows();
                break;
            default:
                Checker.ShouldNotBeHere();
                break;
        }
    }

    private SoftwareClockStatus GetSoftwareClockStatus() {
        if (Device == null) {
            Checker.ShouldNotBeHere();
            return SoftwareClockStatus.None;
        }
        // A disabled reference clock maps to None whatever its lock flag; an enabled one maps to
        // Locked or NotLocked.
        return Device.getReferenceClockState() switch {
            { enabled: false } => SoftwareClockStatus.None,
            { is_locked: false } => SoftwareClockStatus.NotLocked,
            { is_locked: true } => SoftwareClockStatus.Locked,
        };
    }

    public void StartServer(AccessMode accessMode, int[] channels, uint port) {
        // The notification makes the real-device ticker from SelectDevice re-read ServerAccessMode
        // and start or stop its 1-second interval.
        CallRealDeviceMethod(dev => dev.startServerSafe(accessMode, channels, port));
        NotifyPropertyChanged(nameof(ServerAccessMode));
    }

    public void StopServer() {
        CallRealDeviceMethod(dev => {
            // Asserts that a server is running before stopping it.
            dev.isServerRunning().ShouldBe();
            dev.stopServer();
        });
    }

    public ICollection<string> ScanNetworkDevices() => TT.scanTimeTaggerServers();

    private void Scan() {
        // A blocking Wait on the timer thread; it waits while RefreshDeviceList holds the
        // semaphore.
        _discoverySemaphore.Wait();
        try {
            _discoveryCancellationTokenSource?.Cancel();
            _discoveryCancellationTokenSource = new();
            ScanInner(_discoveryCancellationTokenSource.Token);
        } catch (OperationCanceledException) {
            // ignore
        } catch (Exception x) {
            // Any other failure is handed to ShouldNotBeHere; a cancelled scan ends silently.
            x.ShouldNotBeHere();
        } finally {
            _discoverySemaphore.Release();
        }
    }

    /// <summary>
    /// Runs only before a device is selected, and is skipped entirely while a license update is in
    /// progress.
    /// </summary>
    private void ScanInner(CancellationToken token) {
        (Device == null).ShouldBe();
        if (LicenseUpdateInProgress) {
            return;
        }
        string[] serialNumbers = TT.scanTimeTagger();
        // Sorting puts the scan result in a fixed order before the sequence comparison with the
        // stored list.
        Array.Sort(serialNumbers);
        if (serialNumbers.SequenceEqual(_deviceSerialNumbers)) {
            return;
        }
        var toRemove = _deviceSerialNumbers.Except(serialNumbers).ToList();
        var toAdd = serialNumbers.Except(_deviceSerialNumbers).ToList();
        token.ThrowIfCancellationRequested();
        foreach (var serialNumber in toAdd) {
            token.ThrowIfCancellationRequested();
            // Returning here ends the whole scan, not just this serial. This happens when a serial
            // was already added, for example as a license serial of a synchronizer earlier in this
            // loop. The remaining additions and all removals then wait for a later scan.
            if (_deviceSerialNumbers.Contains(serialNumber)) {
                return;
            }
            var newDevice = DeviceFlavorFactory.CreateDeviceFlavor(serialNumber);
            _availableDeviceFlavors.Add(newDevice);
            // For a synchronizer, each license serial is recorded instead of the scanned serial,
            // so those serials count as already present.
            if (newDevice is LocalDeviceFlavor { IsUsingSynchronizer: true, Licenses: { } licenses }) {
                foreach (var license in licenses) {
                    _deviceSerialNumbers.Add(license.SerialNumber);
                }
            } else {
                _deviceSerialNumbers.Add(serialNumber);
            }
        }
        foreach (var serialNumber in toRemove) {
            // A serial is dropped only when a flavor with that serial is found; otherwise it stays
            // listed and is diffed again on the next scan.
            var item = _availableDeviceFlavors.Items.FirstOrDefault(device => device is IDeviceFlavor.IHasSerialNumber hasSerialNumber && hasSerialNumber.SerialNumber == serialNumber);
            if (item != null) {
                _availableDeviceFlavors.Remove(item);
                _deviceSerialNumbers.Remove(serialNumber);
            }
        }
    }

    /// <summary>
    /// Returning without re-arming once a device is selected ends discovery for good. Unexpected
    /// exceptions are rethrown on a thread-pool thread so they surface as unhandled rather than
    /// being swallowed by System.Timers.Timer, and the timer is not restarted.
    /// </summary>
    private void _deviceDiscoveryTimer_Elapsed(object? sender, ElapsedEventArgs e) {
        try {
            if (Device != null) {
                return;
            }
            Scan();
            _deviceDiscoveryTimer.Start();
        } catch (Exception x) {
            ThreadPool.QueueUserWorkItem(_ => throw new AggregateException($"Unexpected exception in {nameof(_deviceDiscoveryTimer_Elapsed)}", x));
        }
    }

    private void _watchdogTimer_Elapsed(object? sender, ElapsedEventArgs e) {
        try {
            // Polls every second until shutdown. A ShuttingDownException ends polling silently
            // because the timer is not re-armed.
            OverflowCount = GetOverflows();
            SoftwareClockStatus = GetSoftwareClockStatus();
            _watchdogTimer.Start();
        } catch (ShuttingDownException) {
            // ignore
        } catch (Exception x) {
            ThreadPool.QueueUserWorkItem(_ => throw new AggregateException($"Unexpected exception in {nameof(_watchdogTimer_Elapsed)}", x));
        }
    }

    private T GetDeviceProperty<T>(T backingField) {
        (Device is not null).ShouldBe();
        return backingField;
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the change notification names the
    /// right property.
    /// </summary>
    private void SetDeviceProperty<T>(ref T backingField, T newValue, [CallerMemberName] string? propertyName = null) {
        (Device is not null).ShouldBe();
        NotifyPropertyChanged(ref backingField, newValue, propertyName);
    }

    /// <summary>
    /// Runs the action only when a device is selected.
    /// </summary>
    private void CallDeviceMethod(Action action) {
        if (Device == null) {
            Checker.ShouldNotBeHere();
            return;
        }
        action.Invoke();
    }

    /// <summary>
    /// Runs the action only on a real TimeTagger.TimeTagger; virtual and network devices are
    /// reported through Checker.ShouldNotBeHere.
    /// </summary>
    private void CallRealDeviceMethod(Action<TimeTagger.TimeTagger> action) {
        if (Device is not TimeTagger.TimeTagger real) {
            Checker.ShouldNotBeHere();
            return;
        }
        action.Invoke(real);
    }
}
