/*
 * Builds the start screen's card list by merging local device flavors and network profile previews
 * into one string-keyed cache, turning each into a card view model, requesting licenses for newly
 * added real devices and sorting the cards for binding. Activations from any card, the virtual
 * command and the network browser are merged into one hot CardActivated stream. A single-shot gate
 * ends command-line automatic selection after five seconds, on the first activation, or when a
 * license dialog opens. Every subscription and child object is owned by _cleanup and torn down in
 * Dispose.
 */
namespace LorbeLix.Main.LandingPage;

using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Cards;
using DynamicData;
using DynamicData.Binding;
using Instruments;
using Instruments.Flavors;
using Microsoft.Extensions.Logging;
using NetworkBrowser;
using Primitives;
using Primitives.Interactions;
using Primitives.Clipboard;
using Foundation;
using Foundation.Telemetry;
using ReactiveUI;
using Utilities;
using Utilities.ProfileManagement;

public class LandingPageViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Owns all subscriptions, helpers and child objects created in the constructor; disposing it
    /// stops every pipeline at once.
    /// </summary>
    private readonly CompositeDisposable _cleanup;
    private readonly IMetaTimeTagger _metaTimeTagger;
    private readonly CommandLine _commandLine;
    private readonly IMessagingInteractions _messagingInteractions;
    private readonly ITelemetryService _telemetryService;
    private readonly SiDirectory _siDirectory;
    private readonly ILogger<Context> _logger;
    /// <summary>
    /// How long a command-line device or virtual selection stays active before the gate closes it.
    /// </summary>
    private readonly TimeSpan _autoselectionTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Always assigned during construction, either from the command-line path or by the
    /// UseDefaultWorkspace subscription, which fires immediately with the initial true value.
    /// </summary>
    private string _workspaceRoot = null!;
    public string WorkspaceRoot
    {
        get => _workspaceRoot;
        set => this.RaiseAndSetIfChanged(ref _workspaceRoot, value);
    }

    /// <summary>
    /// Setting this to true snaps WorkspaceRoot to the default directory; setting it to false
    /// leaves the current root unchanged.
    /// </summary>
    private bool _useDefaultWorkspace;
    public bool UseDefaultWorkspace
    {
        get => _useDefaultWorkspace;
        set => this.RaiseAndSetIfChanged(ref _useDefaultWorkspace, value);
    }

    private bool _isNetworkBrowserOpen;

    public bool IsNetworkBrowserOpen
    {
        get => _isNetworkBrowserOpen;
        set => this.RaiseAndSetIfChanged(ref _isNetworkBrowserOpen, value);
    }

    /// <summary>
    /// Starts true only when the command line asks for device or virtual selection, and turns false
    /// once the gate fires.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _isAutomaticSelectionEnabled;
    public bool IsAutomaticSelectionEnabled => _isAutomaticSelectionEnabled.Value;

    public ReactiveCommand<Unit, Unit> SelectWorkspaceCommand { get; }
    public Interaction<Unit, string> SelectWorkspaceInteraction { get; } = new();
    public NetworkBrowserViewModel NetworkDeviceBrowser { get; }
    private readonly IProfilesManager _profilesManager;
    private readonly IDeviceLicenser _licenser;
    private readonly IClipboardService _clipboardService;
    private readonly IEthernetConnectorViewModelFactory _ethernetConnectorFactory;
    private readonly ReadOnlyObservableCollection<LandingPageCardViewModel> _cards;
    public ReadOnlyObservableCollection<LandingPageCardViewModel> Cards => _cards;

    public ReactiveCommand<Unit, ActivationContext> ActivateVirtual { get; }
    public ReactiveCommand<Unit, Unit> ResetWorkspace { get; }
    public ReactiveCommand<Unit, Unit> ForceRefreshDevices { get; }

    public IObservable<ActivationContext> CardActivated { get; }

    public LandingPageViewModel(
        SiDirectory siDirectory,
        ApplicationSettings settings,
        INetworkDiscoveryFactory networkDiscoveryFactory,
        IProfilesManager profilesManager,
        IDeviceLicenser licenser,
        IMetaTimeTagger metaTimeTagger,
        INetworkDeviceFlavorFactory deviceFlavorFactory,
        CommandLine commandLine,
        IMessagingInteractions messagingInteractions,
        IClipboardService clipboardService,
        IEthernetConnectorViewModelFactory ethernetConnectorFactory,
        ITelemetryService telemetryService
    )
    {
        _cleanup = new();

        _siDirectory = siDirectory;
        _profilesManager = profilesManager;
        _licenser = licenser;
        _metaTimeTagger = metaTimeTagger;
        _commandLine = commandLine;
        _messagingInteractions = messagingInteractions;
        _clipboardService = clipboardService;
        _ethernetConnectorFactory = ethernetConnectorFactory;
        _telemetryService = telemetryService;
        SelectWorkspaceCommand = ReactiveCommand.CreateFromTask(SelectWorkspace);

        _logger = Context.Logger;

        var networkDiscovery = networkDiscoveryFactory.Create().DisposeWith(_cleanup);
        NetworkDeviceBrowser = new NetworkBrowserViewModel(settings, networkDiscovery, _profilesManager, deviceFlavorFactory).DisposeWith(_cleanup);

        // These assignments run before the subscriptions below, so WhenAnyValue sees the initial
        // values and the default root is applied on subscribe.
        if (_commandLine.WorkspacePath is { } wsp)
        {
            WorkspaceRoot = wsp;
        }
        else
        {
            UseDefaultWorkspace = true;
        }
        this.WhenAnyValue(x => x.UseDefaultWorkspace).Where(isDefault => isDefault).Subscribe(_ =>
        {
            WorkspaceRoot = _siDirectory.DefaultWorkspaceDirectory;
        }
        ).DisposeWith(_cleanup);
        // Every root value, including the initial one, is pushed to the profiles manager.
        this.WhenAnyValue(x => x.WorkspaceRoot).Subscribe(profilesManager.SetWorkspaceRoot).DisposeWith(_cleanup);

        // The "Device:" and "Profile:" key prefixes keep devices and profiles from colliding in
        // the shared cache. Failed flavors become error cards and all other flavors become real
        // device cards.
        var availableDeviceCards = _metaTimeTagger.AvailableDeviceFlavors.Connect()
            .AddKey(x => $"Device: {x.SerialNumber}")
            .Transform(f => f switch
            {
                FailedDeviceFlavor failed => (LandingPageCardViewModel)new FailedDeviceCardViewModel(failed.SerialNumber, failed.ErrorMessage),
                _ => new RealDeviceCardViewModel(f, _profilesManager, _licenser, _messagingInteractions, _clipboardService, _ethernetConnectorFactory, telemetryService)
            })
            .WithPlaceholder("Search Placeholder", () => new SearchDeviceCardViewModel(this));
        // Only network profile previews become cards; all other profile previews are filtered out.
        var profilePreviewCards = _profilesManager.Profiles.Connect().ChangeKey(x => $"Profile: {x.Name}").OfType<IProfilePreview, string, INetworkProfilePreview>().Transform(p => (LandingPageCardViewModel)new NetworkProfileCardViewModel(_profilesManager, p, networkDiscovery, deviceFlavorFactory, _messagingInteractions));

        var cardsCache = availableDeviceCards.Merge(profilePreviewCards).AsObservableCache().DisposeWith(_cleanup);

        // Each newly added real device card runs ObtainLicense on the main thread; SelectMany lets
        // several of these runs overlap.
        cardsCache.Connect().OfType<LandingPageCardViewModel, string, RealDeviceCardViewModel>().AddedItems().ObserveOn(RxSchedulers.MainThreadScheduler)
            .SelectMany(deviceCard => deviceCard.ObtainLicense.Execute())
            .Subscribe().DisposeWith(_cleanup);

        // DisposeMany disposes a card when it leaves the cache. Sorting puts real devices (3)
        // first, then the search card (2), then network profiles (1), then anything else (-1), and
        // within each group the most recently accessed card comes first.
        cardsCache.Connect().ObserveOn(RxSchedulers.MainThreadScheduler)
            .DisposeMany()
            .SortAndBind(out _cards, SortExpressionComparer<LandingPageCardViewModel>.Descending(card => card switch
                {
                    RealDeviceCardViewModel => 3d,
                    SearchDeviceCardViewModel => 2d,
                    NetworkProfileCardViewModel => 1d,
                    _ => -1d
                })
                .ThenByDescending(card => card.LastAccessed))
            .Subscribe().DisposeWith(_cleanup);

        // Creates a fresh virtual flavor and adds or reuses the local virtual profile; failures
        // are shown as messages instead of faulting the command.
        ActivateVirtual = ReactiveCommand.Create(() => new ActivationContext(
                Device: new VirtualDeviceFlavor(),
                Profile: _profilesManager.AddOrGetLocalProfile(new VirtualProfileTagger())
            )
        ).HandleErrorsAsMessages(_ => "Activate virtual", e => $"Failed to activate virtual device: {e.Message}", _messagingInteractions, _cleanup);
        ForceRefreshDevices = ReactiveCommand.CreateFromTask(metaTimeTagger.RefreshDeviceList);

        // MergeMany follows cards as they enter and leave the cache, so activations from removed
        // cards stop being forwarded.
        var cardActivated = cardsCache.Connect()
            .MergeMany(card => card.Activated)
            .Merge(ActivateVirtual)
            .Merge(NetworkDeviceBrowser.Connect)
            .Do(context => _logger.LogDebug("Device selected: {Device}", context.Device.GetType().Name));

        // Publish plus an immediate Connect keeps one shared subscription alive whether or not
        // anyone listens; subscribers that attach late miss earlier activations.
        var publishedOnceActivated = cardActivated.Publish();
        publishedOnceActivated.Connect().DisposeWith(_cleanup);

        CardActivated = publishedOnceActivated;


        // Emits whenever any real device card's license dialog starts executing.
        IObservable<Unit> startedLicenseDialog = cardsCache.Connect()
            .OfType<LandingPageCardViewModel, string, RealDeviceCardViewModel>()
            .MergeMany(card => card.OpenLicenseDialog.IsExecuting)
            .Where(executing => executing)
            .Select(_ => Unit.Default);

        // Emits once, on the first of the timer, an activation, or an opened license dialog. It is
        // published so the property and the auto-select pipeline share that single emission.
        var publishedDelay = Observable.Return(Unit.Default)
            .Delay(_autoselectionTimeout, RxSchedulers.MainThreadScheduler)
            .Merge(CardActivated.Select(_ => Unit.Default))
            .Merge(startedLicenseDialog)
            .Take(1)
            .Publish();

        // The initial value comes from the command-line flags. The gate only ever maps to false,
        // so the property can switch from true to false once and never back.
        publishedDelay.Select(_ => false).ToProperty(this, x => x.IsAutomaticSelectionEnabled, out _isAutomaticSelectionEnabled, _commandLine.SelectDevice || _commandLine.SelectVirtual, false, RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);

        // Cards added before the gate fires are checked, and every match runs its Connect command.
        // Once the gate fires, TakeUntil ends the pipeline, so devices that appear later are never
        // auto-selected.
        cardsCache.Connect().AddedItems().Select(CheckForAutoSelect).WhereNotNull()
            .TakeUntil(publishedDelay)
            .Do(_ => _metaTimeTagger.IsDeviceAutoSelected = true)
            .SelectMany(command => command.Execute())
            .Subscribe()
            .DisposeWith(_cleanup);

        // --select-virtual activates the virtual device on its own, without waiting for devices;
        // scheduled, so that the activation reaches those who subscribe once this is built.
        Observable.Return(_commandLine.SelectVirtual, RxSchedulers.MainThreadScheduler)
            .Where(selectVirtual => selectVirtual)
            .Do(_ => _metaTimeTagger.IsDeviceAutoSelected = true)
            .SelectMany(_ => ActivateVirtual.Execute())
            .Subscribe()
            .DisposeWith(_cleanup);

        // Connected last, so both subscribers above are attached before the timer starts and
        // before any emission.
        publishedDelay.Connect().DisposeWith(_cleanup);

        ResetWorkspace = ReactiveCommand.CreateFromTask(ResetWorkspaceImpl).HandleErrorsAsMessages(_ => "Reset workspace", e => $"Failed to reset the Workspace: {e.Message}", messagingInteractions, _cleanup);
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }

    /// <summary>
    /// Returns a real device card's Connect command when device selection was requested and either
    /// no serial was given or the card's flavor serial equals it. For example, a requested serial
    /// that differs from the card's serial yields null, and failed, search and profile cards always
    /// yield null.
    /// </summary>
    private IReactiveCommand<Unit, Unit>? CheckForAutoSelect(LandingPageCardViewModel card)
        => (_commandLine.SelectDevice, _commandLine.DeviceSerialNumber, CommandLine.Instance.SelectVirtual, card) switch
        {
            (true, { } sn, _, RealDeviceCardViewModel { Flavor: IRealDeviceFlavor f } c) when f.SerialNumber == sn
                => c.Connect,
            (true, null, _, RealDeviceCardViewModel c)
                => c.Connect,
            _ => null
        };

    /// <summary>
    /// A blank or whitespace result, such as from a cancelled dialog, keeps the current root.
    /// </summary>
    private async Task SelectWorkspace()
    {
        var selectedWorkspace = await SelectWorkspaceInteraction.Handle(Unit.Default);
        if (!string.IsNullOrWhiteSpace(selectedWorkspace))
        {
            WorkspaceRoot = selectedWorkspace;
        }
    }

    /// <summary>
    /// Resets and tracks only on a yes answer. If the reset throws, telemetry is skipped and the
    /// error surfaces through the command's message handler.
    /// </summary>
    private async Task ResetWorkspaceImpl()
    {
        if (await _messagingInteractions.AskForAYesNoDecision($"Do you want to reset this workspace?\nThis will delete all device configurations in {WorkspaceRoot}.", "Reset workspace", NotificationSeverity.Warning))
        {
            _profilesManager.ResetWorkspace();
            TrackWorkspaceReset();
        }
    }

    /// <summary>
    /// Counts as default when the checkbox is set or the path matches the default directory
    /// ignoring case. For example, the same path typed with different capitalization still counts
    /// as default.
    /// </summary>
    private void TrackWorkspaceReset()
    {
        var isDefaultWorkspace = UseDefaultWorkspace ||
                                 string.Equals(WorkspaceRoot, _siDirectory?.DefaultWorkspaceDirectory,
                                     StringComparison.OrdinalIgnoreCase);

        _telemetryService.SendEvent(new ResetWorkspaceTelemetryEvent(isDefaultWorkspace));
    }

    /// <summary>
    /// Carries only the default-or-not flag, never the workspace path.
    /// </summary>
    private record ResetWorkspaceTelemetryEvent(bool IsDefaultWorkspace)
        : TelemetryEvent(1);
}
