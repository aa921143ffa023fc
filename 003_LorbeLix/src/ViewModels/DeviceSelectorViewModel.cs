using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Primitives;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;

namespace LorbeLix.ViewModels;

public class DeviceSelectorViewModel : ReactiveObject
{
    private readonly MetaTimeTagger _metaTimeTagger;
    private readonly SiDirectory _siDirectory;
    private readonly ILogger<Context> _logger;
    private readonly ReadOnlyObservableCollection<RealDeviceSelectorViewModel> _availableDeviceFlavors;
    private readonly ObservableCollection<Resolution> _resolutionTypes;
    private bool _anyDeviceAvailable;
    private bool _initialScanCompleted;
    private string _noDeviceText;
    private string _workspaceRoot;
    private bool _useDefaultWorkspace;
    private bool _clearWorkspace;
    private bool _isAutomaticSelectionEnabled;

    private readonly IObservable<long> _initialScanTimer;
    private readonly bool _isSelectDeviceEnabled;
    private readonly bool _isSelectVirtualEnabled;

    public ReadOnlyObservableCollection<RealDeviceSelectorViewModel> AvailableDeviceFlavors
    {
        get => _availableDeviceFlavors;
    }

    public ReadOnlyObservableCollection<Resolution> ResolutionTypes
    {
        get => new(_resolutionTypes);
    }

    /// <summary>
    /// Indicates if any device is availble to select from.
    /// </summary>
    public bool AnyDeviceAvailable
    {
        get => _anyDeviceAvailable;
        set => this.RaiseAndSetIfChanged(ref _anyDeviceAvailable, value);
    }

    /// <summary>
    /// Indicates that the initial scan for devices has been finished.
    /// </summary>
    public bool InitialScanCompleted
    {
        get => _initialScanCompleted;
        set => this.RaiseAndSetIfChanged(ref _initialScanCompleted, value);
    }

    /// <summary>
    /// Contain must texts to display as a help when no device is available or
    /// scanning for a device.
    /// </summary>
    public string NoDeviceText
    {
        get => _noDeviceText;
        set => this.RaiseAndSetIfChanged(ref _noDeviceText, value);
    }

    /// <summary>
    /// Workspace root where all data will be saved. New workspace
    /// directory is automatically created with an appropriate suffix.
    /// </summary>
    public string WorkspaceRoot
    {
        get => _workspaceRoot;
        set => this.RaiseAndSetIfChanged(ref _workspaceRoot, value);
    }

    /// <summary>
    /// Use default workspace directory where an workspace will be
    /// automatically selected.
    /// </summary>
    public bool UseDefaultWorkspace
    {
        get => _useDefaultWorkspace;
        set => this.RaiseAndSetIfChanged(ref _useDefaultWorkspace, value);
    }

    /// <summary>
    /// Clear the current selected workspace directory if any of the previous
    /// runs saved data there.
    /// </summary>
    public bool ClearWorkspace
    {
        get => _clearWorkspace;
        set => this.RaiseAndSetIfChanged(ref _clearWorkspace, value);
    }

    /// <summary>
    /// Indicates if it is an initial automatic device selection. This property
    /// will be reset to "false" after the first attempt of automatic device
    /// selection.
    /// </summary>
    public bool IsAutomaticSelectionEnabled
    {
        get => _isAutomaticSelectionEnabled;
        set => this.RaiseAndSetIfChanged(ref _isAutomaticSelectionEnabled, value);
    }

    /// <summary>
    /// Selects the separated out real device. Only for virtual device gets connected
    /// it will not be exposed outside and will be directly handled via <see
    /// cref="TimeTaggerDevice"/>.
    /// </summary>
    public ReactiveCommand<DeviceFlavor, Unit> SelectDeviceCommand { get; }

    public ReactiveCommand<Unit, Unit> SelectWorkspaceCommand { get; }

    public Interaction<Unit, string> SelectWorkspaceInteraction { get; } = new();

    public DeviceSelectorViewModel(SiDirectory siDirectory)
    {
        _metaTimeTagger = InstrumentsContext.MetaTimeTagger;

        _resolutionTypes = new ObservableCollection<Resolution>(
            Enum.GetValues(typeof(Resolution)).Cast<Resolution>());

        _noDeviceText = "Scanning for devices..";

        _siDirectory = siDirectory;

        SelectDeviceCommand = ReactiveCommand.CreateFromTask
            <DeviceFlavor>(SelectDevice);

        SelectWorkspaceCommand = ReactiveCommand.CreateFromTask(SelectWorkspace);

        _logger = Context.Logger;

        _isSelectDeviceEnabled = CommandLine.Instance.SelectDevice;
        // Selecting a device by serial wins over the virtual option. When both flags are given,
        // only the real-device path stays enabled.
        _isSelectVirtualEnabled = CommandLine.Instance.SelectVirtual
            && !_isSelectDeviceEnabled;

        // Stays true only until the first timer tick or the first virtual selection, so automatic
        // selection is a start-up behaviour only.
        IsAutomaticSelectionEnabled = _isSelectDeviceEnabled || _isSelectVirtualEnabled;

        // This automatically populates the _availableDeviceFlavors readonly
        // list which can be observed for any updates.
        _metaTimeTagger.AvailableDeviceFlavors
            .ToObservableChangeSet()
            .AsObservableList()
            .Connect()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Transform(flavor => new RealDeviceSelectorViewModel(flavor))
            .Bind(out _availableDeviceFlavors)
            .Subscribe(_ => AutomaticSelectDeviceAsync());

        // This timer will update the "NoDeviceText" and "InitialScanCompleted"
        // after the initial scan for devices is completed.
        _initialScanTimer = Observable.Timer(TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(1), RxApp.MainThreadScheduler);

        // The returned subscription is not kept, so ticks continue for the lifetime of the timer.
        _initialScanTimer.Subscribe(_ => _initialScanTimer_Elapsed());

        // Recomputed on every collection change, so clearing the list back to zero items turns
        // AnyDeviceAvailable off again.
        _availableDeviceFlavors.CollectionChanged += (_, _) =>
            AnyDeviceAvailable = _availableDeviceFlavors.Count > 0;

        // Set before WhenAnyValue subscribes. WhenAnyValue emits the current value at once, so
        // WorkspaceRoot starts as the default directory.
        UseDefaultWorkspace = true;
        this.WhenAnyValue(x => x.UseDefaultWorkspace)
            .Subscribe(useDefaultWorkspace =>
            {
                // Unchecking the default leaves WorkspaceRoot unchanged. It keeps the default path
                // until a folder is picked, and CheckandSetWorkspace rejects that path while the
                // flag is false.
                if (useDefaultWorkspace)
                {
                    WorkspaceRoot = _siDirectory.DefaultWorkspaceDirectory;
                }
            });
    }

    /// <summary>
    /// Runs after every change set of the device list, not only the first one. The
    /// _isSelectDeviceEnabled check alone decides whether it acts.
    /// </summary>
    private async void AutomaticSelectDeviceAsync()
    {
        // During normal operation (when -SelectDevice is NOT provided) This function should
        // always return here to prevent any automatic device selection.
        if (!_isSelectDeviceEnabled ||
            !AvailableDeviceFlavors.Any())
        {
            return;
        }

        // If user does not specify via command line (the "-SelectDevice" option),
        // then the first "DeviceFlavor" item is automatically selected for
        // connection. If user has specified the serial number and if there is a
        // device bearing such the serial number in the list, select it for
        // connection.
        if (CommandLine.Instance.DeviceSerialNumber == null)
        {
            InstrumentsContext.MetaTimeTagger.IsDeviceAutoSelected = true;
            // With no serial number given, the first listed device is taken. Which one that is
            // depends on the list order.
            await SelectDevice(AvailableDeviceFlavors.First().Flavor);
        }
        else
        {
            var matchingDevice = AvailableDeviceFlavors.FirstOrDefault(x =>
                x.Flavor.SerialNumber == CommandLine.Instance.DeviceSerialNumber);

            // An unknown serial number selects nothing. A later list change can still match it.
            if (matchingDevice != null)
            {
                InstrumentsContext.MetaTimeTagger.IsDeviceAutoSelected = true;
                await SelectDevice(matchingDevice.Flavor);
            }
        }
    }

    public void AutomaticVirtualDeviceSelection()
    {
        // If expert command line "Select-Virtual" is used, connect with a
        // virtual device immediately without scanning for any real devices.
        if (IsAutomaticSelectionEnabled && _isSelectVirtualEnabled)
        {
            InstrumentsContext.MetaTimeTagger.IsDeviceAutoSelected = true;
            // The virtual flavour is built with default values. CheckandSetWorkspace then names
            // its workspace after Model instead of a serial number.
            SelectDevice(new DeviceFlavor());
            IsAutomaticSelectionEnabled = false;
        }
    }

    /// <summary>
    /// Clears IsAutomaticSelectionEnabled on the first tick, even when the scan has not finished
    /// yet.
    /// </summary>
    private void _initialScanTimer_Elapsed()
    {
        if (_metaTimeTagger.InitialScanCompleted)
        {
            InitialScanCompleted = true;
            NoDeviceText = "No available devices found";
        }

        // If this timer elapsed, it means there were not available device found.
        // Therefore, stop automatic device selection.
        IsAutomaticSelectionEnabled = false;
    }

    private async Task SelectWorkspace()
    {
        WorkspaceRoot = await SelectWorkspaceInteraction.Handle(Unit.Default);

        // An empty or whitespace path from the dialog means no folder was chosen. Setting
        // UseDefaultWorkspace lets its subscription put the default directory back when the flag
        // changes.
        if (string.IsNullOrWhiteSpace(WorkspaceRoot))
        {
            UseDefaultWorkspace = true;

            MessagingInteractions.ShowASubtleNotification("Default workspace selected!",
                NotificationSeverity.Information);
        }
    }

    private async Task SelectDevice(DeviceFlavor deviceFlavor)
    {
        // The device is handed to the app only after the workspace exists and any requested reset
        // succeeded or was accepted.
        if (await CheckandSetWorkspace(deviceFlavor))
        {
            await AppBootstrapper.SelectDeviceInteraction.Handle(deviceFlavor);
        }
    }

    /// <summary>
    /// Checks if selected workspace is available and sets all required property
    /// for this. Furthermore, it clears workspace if requested.
    /// </summary>
    private async Task<bool> CheckandSetWorkspace(DeviceFlavor deviceFlavor)
    {
        // The default directory is accepted only while UseDefaultWorkspace is true. A path that
        // merely equals it is refused otherwise.
        if (WorkspaceRoot == _siDirectory.DefaultWorkspaceDirectory &&
            !UseDefaultWorkspace)
        {
            MessagingInteractions.ShowASubtleNotification("Default workspace selected. " +
                "Please select a different workspace directory.",
                NotificationSeverity.Information);
            return false;
        }

        // The workspace must exist before SetWorkspace binds it to a device identifier and
        // resolution.
        if (!_siDirectory.CreateWorkspace(WorkspaceRoot, out string errorMessage))
        {
            MessagingInteractions.ShowASubtleNotification(errorMessage,
                NotificationSeverity.Error);
            _logger.LogWarning(errorMessage);
            return false;
        }

        // If there is a serial number, then it is a real device and if there is
        // no serial number then it must be a virtual device.
        string deviceIdentifier;
        // The null-forgiving operator relies on real flavours always carrying a serial number.
        if (!deviceFlavor.Virtual)
            deviceIdentifier = deviceFlavor.SerialNumber!;
        else
            deviceIdentifier = deviceFlavor.Model.ToString();

        // The workspace gets its per-device suffix from the identifier and resolution, so the same
        // device at two resolutions uses separate folders.
        _siDirectory.SetWorkspace(WorkspaceRoot, deviceIdentifier,
            deviceFlavor.Resolution.ToString());
        // This must follow SetWorkspace, because the LED path comes from the workspace just set.
        _metaTimeTagger.LedConfigurationFilePath =
            _siDirectory.LedConfigurationFilePath;

        // Clearing happens only after SetWorkspace, so DeleteWorkspace works on this device's
        // workspace. A declined or failed reset stops the connection.
        if (ClearWorkspace && !await ClearWorkspaceIfRequested())
        {
            return false;
        }

        return true;
    }

    private async Task<bool> ClearWorkspaceIfRequested()
    {
        var effectiveness = await MessagingInteractions.AskForAYesNoDecision(
            "Do you want to reset this workspace?\n" +
            "All data from the workspace will be lost.",
            "Reset workspace");

        // Only a "yes" answer deletes. A "no" answer leaves the data untouched but still returns
        // false.
        if (effectiveness)
        {
            if (!_siDirectory.DeleteWorkspace(out string errorMessage))
            {
                _logger.LogWarning(errorMessage);
                MessagingInteractions.ShowASubtleNotification(errorMessage,
                    NotificationSeverity.Error);
                return false;
            }
        }

        // Returns the user's answer, so choosing not to reset while ClearWorkspace is set cancels
        // the device selection.
        return effectiveness;
    }
}
