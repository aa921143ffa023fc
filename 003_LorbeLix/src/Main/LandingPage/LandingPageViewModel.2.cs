/*
 * Builds the landing page's card list and decides which device or profile the user ends up working
 * with. The constructor turns local device flavors and network profile previews into card view
 * models and merges them into one observable cache. That cache then feeds license requests, the
 * sorted UI collection, the shared activation stream, the Enabled flag and command-line
 * auto-selection. The workspace root and the default-workspace flag are pushed into the profiles
 * manager. Every subscription and owned object goes into one CompositeDisposable, which Dispose
 * releases.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main.LandingPage.Cards;
using LorbeLix.Main.LandingPage.NetworkBrowser;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;
using DynamicData;
using DynamicData.Binding;

namespace LorbeLix.Main.LandingPage;

public class LandingPageViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Owns the network discovery, the browser view model, the card cache and every subscription
    /// made in the constructor, so one Dispose call tears the whole page down.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();

    private readonly IMetaTimeTagger _metaTimeTagger;
    private readonly CommandLine _commandLine;
    private readonly IMessagingInteractions _messagingInteractions;
    private readonly ITelemetryService _telemetryService;
    private readonly SiDirectory _siDirectory;

    private readonly ILogger<Context> _logger;

    /// <summary>
    /// After this delay automatic selection is switched off for good, even if no card matched.
    /// </summary>
    private readonly TimeSpan _autoselectionTimeout = TimeSpan.FromSeconds(5);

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
        IEthernetConnectorViewModelFactory ethernetConnectorFactory,
        ITelemetryService telemetryService)
    {
        _siDirectory = siDirectory;
        _profilesManager = profilesManager;
        _licenser = licenser;
        _metaTimeTagger = metaTimeTagger;
        _commandLine = commandLine;
        _messagingInteractions = messagingInteractions;
        _ethernetConnectorFactory = ethernetConnectorFactory;
        _telemetryService = telemetryService;

        SelectWorkspaceCommand = ReactiveCommand.CreateFromTask(async () => await SelectWorkspace());

        _logger = Context.Logger;

        // One discovery instance is shared by the network browser and every network profile card,
        // and disposing the page stops it for all of them.
        var networkDiscovery = networkDiscoveryFactory.Create().DisposeWith(_cleanup);
        NetworkDeviceBrowser
            = new NetworkBrowserViewModel(settings, networkDiscovery, _profilesManager, deviceFlavorFactory)
                .DisposeWith(_cleanup);

        // Set before subscribing: WhenAnyValue emits the current value on subscription, so
        // WorkspaceRoot becomes the default directory immediately.
        UseDefaultWorkspace = true;
        // Only a switch to true resets the root; turning the flag off keeps the current root until
        // the user picks another.
        this.WhenAnyValue(x => x.UseDefaultWorkspace)
            .Where(isDefault => isDefault)
            .Subscribe(_ => WorkspaceRoot = _siDirectory.DefaultWorkspaceDirectory)
            .DisposeWith(_cleanup);

        // Every root change, including that initial default, is forwarded to the profiles manager.
        this.WhenAnyValue(x => x.WorkspaceRoot)
            .Subscribe(profilesManager.SetWorkspaceRoot)
            .DisposeWith(_cleanup);

        // Keys are "Device: " plus the serial number, so one card exists per serial; failed
        // flavors get an error card and every other flavor a real device card.
        var localDeviceCards = _metaTimeTagger.AvailableDeviceFlavors
            .Connect()
            .AddKey(x => $"Device: {x.SerialNumber}")
            .Transform<LandingPageCardViewModel, ILocalDeviceFlavor, string>(f => f switch
                {
                    FailedDeviceFlavor failed =>
                        new FailedDeviceCardViewModel(failed.SerialNumber, failed.ErrorMessage),
                    _ =>
                        new RealDeviceCardViewModel(f, _profilesManager, _licenser, _messagingInteractions, _ethernetConnectorFactory, _telemetryService),
                })
            .WithPlaceholder("Search Placeholder", () => new SearchDeviceCardViewModel(this));

        // The "Profile: " key prefix keeps profile keys apart from device keys in the merged
        // cache; previews that are not network profiles are dropped here.
        var profileCards = _profilesManager.Profiles
            .Connect()
            .ChangeKey(x => $"Profile: {x.Name}")
            .OfType<IProfilePreview, string, INetworkProfilePreview>()
            .Transform<LandingPageCardViewModel, INetworkProfilePreview, string>(p => new NetworkProfileCardViewModel(_profilesManager, p, networkDiscovery, deviceFlavorFactory, _messagingInteractions));

        // Materialising the merge once means the several Connect calls below share the same card
        // instances instead of re-running the transforms and creating new view models per
        // subscriber.
        var cards = localDeviceCards
            .Merge(profileCards)
            .AsObservableCache()
            .DisposeWith(_cleanup);

        // Each real device card starts ObtainLicense as soon as it enters the cache.
        cards.Connect()
            .OfType<LandingPageCardViewModel, string, RealDeviceCardViewModel>()
            .AddedItems()
            .SelectMany(deviceCard => deviceCard.ObtainLicense.Execute(false))
            .Subscribe()
            .DisposeWith(_cleanup);

        // DisposeMany disposes each card when it leaves the cache. Sorting puts real devices (3)
        // first, then the search card (2), then network profiles (1), and anything else (-1) such
        // as failed cards last. Within each rank the most recently accessed card comes first, so a
        // profile used today sorts above one used last week.
        cards.Connect()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .DisposeMany()
            .SortAndBind(out _cards, SortExpressionComparer<LandingPageCardViewModel>
                .Descending(card => card switch {
                        RealDeviceCardViewModel => 3,
                        SearchDeviceCardViewModel => 2,
                        NetworkProfileCardViewModel => 1,
                        _ => -1,
                    })
                .ThenByDescending(card => card.LastAccessed))
            .Subscribe()
            .DisposeWith(_cleanup);

        // Each execution builds a new virtual flavor paired with the local profile the profiles
        // manager returns for the virtual tagger, creating that profile if needed; errors are
        // shown as messages instead of faulting the command.
        ActivateVirtual = ReactiveCommand.Create(() => new ActivationContext(
                new VirtualDeviceFlavor(),
                _profilesManager.GetOrCreateLocalProfile(new VirtualProfileTagger())))
            .HandleErrorsAsMessages(
                exception => "Activate virtual",
                exception => $"Failed to activate virtual device: {exception.Message}",
                _messagingInteractions,
                _cleanup);

        ForceRefreshDevices = ReactiveCommand.CreateFromTask(metaTimeTagger.RefreshDeviceList);

        // Merges activations from every card (a removed card's stream is dropped by MergeMany),
        // the virtual command and the network browser's Connect command. Publish plus the
        // immediate Connect makes the stream hot, so activations are logged even with no
        // subscriber and all subscribers share one upstream subscription.
        var cardActivated = cards.Connect()
            .MergeMany(card => card.Activated)
            .Merge(ActivateVirtual)
            .Merge(NetworkDeviceBrowser.Connect)
            .Do(context => _logger.LogDebug("Device selected: {Device}", context.Device.GetType().Name))
            .Publish();
        cardActivated.Connect().DisposeWith(_cleanup);
        CardActivated = cardActivated;

        // Enabled is false while any real device card is running UpdateLicence and starts as true.
        cards.Connect()
            .OfType<LandingPageCardViewModel, string, RealDeviceCardViewModel>()
            .TrueForAll(c => c.UpdateLicence.IsExecuting, executing => !executing)
            .ToProperty(this, x => x.Enabled, out _enabled, initialValue: true, scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);

        // The initial value comes from the command-line select flags. The only values that follow
        // are false, from the timeout or from the first activation, so once either arrives
        // auto-selection is off and cannot come back on.
        Observable.Return(false)
            .Delay(_autoselectionTimeout, RxSchedulers.MainThreadScheduler)
            .Merge(CardActivated.Select(_ => false))
            .CombineLatest(
                this.WhenAnyValue(x => x.Enabled),
                (autoselect, globalEnabled) => autoselect && globalEnabled)
            .ToProperty(this, x => x.IsAutomaticSelectionEnabled,
                out _isAutomaticSelectionEnabled,
                initialValue: _commandLine.SelectDevice || _commandLine.SelectVirtual,
                scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);

        // If auto-selection starts as false, WhenAnyValue emits that value at once and TakeUntil
        // ends this chain before any card is checked. Otherwise each added card that
        // CheckForAutoSelect matches marks the device as auto-selected and runs its Connect
        // command.
        cards.Connect().AddedItems().Select(CheckForAutoSelect).WhereNotNull()
            .TakeUntil(this.WhenAnyValue(x => x.IsAutomaticSelectionEnabled).Where(auto => !auto))
            .Do(_ => _metaTimeTagger.IsDeviceAutoSelected = true)
            .SelectMany(command => command.Execute())
            .Subscribe()
            .DisposeWith(_cleanup);

        // Failures while resetting are reported as messages titled "Reset workspace".
        ResetWorkspace = ReactiveCommand.CreateFromTask(
                ResetWorkspaceImpl)
            .HandleErrorsAsMessages(
                _ => "Reset workspace",
                e => $"Failed to reset the Workspace: {e.Message}",
                messagingInteractions,
                _cleanup);
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }

    public string WorkspaceRoot
    {
        get => _workspaceRoot;
        set => this.RaiseAndSetIfChanged(ref _workspaceRoot, value);
    }

    public bool UseDefaultWorkspace
    {
        get => _useDefaultWorkspace;
        set => this.RaiseAndSetIfChanged(ref _useDefaultWorkspace, value);
    }

    /// <summary>
    /// Returns a real device card's Connect command only when device selection was requested. If a
    /// serial number was given, it must equal the card's flavor serial, so serial "A1" skips a card
    /// with "B2". With no serial, any real device card qualifies. All other cards give null.
    /// </summary>
    private IReactiveCommand<Unit, Unit>? CheckForAutoSelect(LandingPageCardViewModel card)
    {
        var shouldSelectDevice = _commandLine.SelectDevice;
        var devSn = _commandLine.DeviceSerialNumber;
        var shouldSelectVirtual = CommandLine.Instance.SelectVirtual;

        return card switch {
            RealDeviceCardViewModel c when shouldSelectDevice && devSn is not null &&
                c.Flavor is { SerialNumber: var sn } && sn == devSn =>
                c.Connect,
            RealDeviceCardViewModel c when shouldSelectDevice && devSn is null =>
                c.Connect,
            _ =>
                null,
        };
    }

    public bool IsNetworkBrowserOpen
    {
        get => _isNetworkBrowserOpen;
        set => this.RaiseAndSetIfChanged(ref _isNetworkBrowserOpen, value);
    }

    public bool IsAutomaticSelectionEnabled => _isAutomaticSelectionEnabled.Value;

    public ReactiveCommand<Unit, Unit> SelectWorkspaceCommand { get; }
    public Interaction<Unit, string> SelectWorkspaceInteraction { get; } = new();

    /// <summary>
    /// A blank or whitespace answer falls back to the default workspace and notifies the user; any
    /// other answer becomes the new root as given.
    /// </summary>
    private async Task SelectWorkspace()
    {
        var response = await SelectWorkspaceInteraction.Handle(Unit.Default);

        if (string.IsNullOrWhiteSpace(response))
        {
            UseDefaultWorkspace = true;
            _messagingInteractions.ShowASubtleNotification("Default workspace selected.");
        }
        else
            WorkspaceRoot = response;
    }

    public NetworkBrowserViewModel NetworkDeviceBrowser { get; }

    public ReadOnlyObservableCollection<LandingPageCardViewModel> Cards => _cards;

    public bool Enabled => _enabled.Value;

    public ReactiveCommand<Unit, ActivationContext> ActivateVirtual { get; }
    public ReactiveCommand<Unit, Unit> ResetWorkspace { get; }

    public ReactiveCommand<Unit, Unit> ForceRefreshDevices { get; }

    public IObservable<ActivationContext> CardActivated { get; }

    /// <summary>
    /// Nothing happens unless the user confirms the prompt, which shows the current root; the reset
    /// is tracked only after ProfilesManager.ResetWorkspace returns.
    /// </summary>
    private async Task ResetWorkspaceImpl()
    {
        if (await _messagingInteractions.AskForAYesNoDecision(
                "Do you want to reset this workspace?\nThis will delete all device configurations in " + WorkspaceRoot + ".",
                "Reset workspace",
                NotificationSeverity.Warning))
        {
            _profilesManager.ResetWorkspace();
            TrackWorkspaceReset();
        }
    }

    private void TrackWorkspaceReset()
    {
        // The workspace counts as default if the flag is set or the root equals the default
        // directory ignoring case, so a manually chosen path that matches the default is still
        // reported as default.
        var isDefaultWorkspace = UseDefaultWorkspace ||
            string.Equals(WorkspaceRoot, _siDirectory?.DefaultWorkspaceDirectory, StringComparison.OrdinalIgnoreCase);

        _telemetryService.SendEvent(new ResetWorkspaceTelemetryEvent(isDefaultWorkspace));
    }

    private record ResetWorkspaceTelemetryEvent(bool IsDefaultWorkspace) : TelemetryEvent(1);

    private string _workspaceRoot;
    private bool _useDefaultWorkspace;
    private readonly IProfilesManager _profilesManager;

    private bool _isNetworkBrowserOpen;

    private readonly ObservableAsPropertyHelper<bool> _isAutomaticSelectionEnabled;
    private readonly IDeviceLicenser _licenser;
    private readonly IEthernetConnectorViewModelFactory _ethernetConnectorFactory;
    private readonly ReadOnlyObservableCollection<LandingPageCardViewModel> _cards;
    private readonly ObservableAsPropertyHelper<bool> _enabled;
}
