/*
 * Presents one connected instrument as a landing-page card. The flavor, the selected resolution
 * and the Ethernet choice feed reactive pipelines that look up the matching stored profile, derive
 * impedance and error text, and write settings back through the profiles manager, keyed by serial
 * number. The flavor object itself receives the forced impedance and the resolution whenever they
 * change. Commands connect, fetch license updates, open the license dialog and erase the profile,
 * and each is enabled according to the flavor type or whether a profile exists. Nearly all
 * subscriptions are tied to Cleanup, so disposing the card stops them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main.LandingPage.Cards.DeviceLicensing;
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards;

public partial class RealDeviceCardViewModel : DeviceCardViewModel
{
    /// <summary>
    /// These shared texts are split into a bold part and a normal part. Both the profile-derived
    /// summary and the forced modes use them, so a forced mode shows the same wording as a profile
    /// whose channels are all low or all high.
    /// </summary>
    private readonly ImpedanceModeText _forceLowCountText = new("None", " of the");
    private readonly ImpedanceModeText _forceHighCountText = new("All", " the");

    private readonly IProfilesManager _profilesManager;
    private readonly IDeviceLicenser _licenser;
    private readonly IMessagingInteractions _messagingInteractions;
    private readonly IClipboardService _clipboardService;
    private readonly ITelemetryService _telemetryService;
    private const string _titleFirst = "Time\u2009Tagger";

    public EthernetConnectorViewModel? EthernetConnector { get; }

    public IProfilePreview? Profile => _profile.Value;
    private readonly ObservableAsPropertyHelper<IProfilePreview?> _profile;

    /// <summary>
    /// The erase step pushes this subject so that ProfileExists is recomputed, because the Profile
    /// reference itself has not changed.
    /// </summary>
    private readonly Subject<Unit> _profileExistsRefresh;
    public bool ProfileExists => _profileExists.Value;
    private readonly ObservableAsPropertyHelper<bool> _profileExists;

    public override DateTime? LastAccessed => Profile?.LastModified;

    /// <summary>
    /// Feeds Flavor. The constructor seeds the property with the flavor passed in, so Flavor
    /// already holds that flavor when the constructor starts.
    /// </summary>
    private readonly Subject<ILocalDeviceFlavor> _flavorSubject;
    public ILocalDeviceFlavor Flavor => _flavor.Value;
    private readonly ObservableAsPropertyHelper<ILocalDeviceFlavor> _flavor;

    public ForceImpedanceMode ForceImpedance
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public Resolution SelectedResolution
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsHighResAvailable => _isHighResAvailable.Value;
    private readonly ObservableAsPropertyHelper<bool> _isHighResAvailable;

    public bool IsHighRes
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string? ErrorMessage => _errorMessage.Value;
    private readonly ObservableAsPropertyHelper<string?> _errorMessage;

    private bool _wasLicenseDialogOpened;

    private DeviceLicenseDialogViewModel? _openLicenseDialog;

    /// <summary>
    /// The setter updates HasLicenseUpdate on every assignment, and an empty list gives false.
    /// </summary>
    private IReadOnlyList<DeviceLicenseUpdate> LicenseUpdates
    {
        get;
        set
        {
            field = value;
            HasLicenseUpdate = value.Any();
        }
    } = [];

    public bool ShowLicenseNote
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Asks the licenser for updates to the flavor's current licenses. The result is stored only
    /// while the dialog has not been opened. A FriendlyException is swallowed, which leaves the
    /// previous updates in place.
    /// </summary>
    private async Task ObtainLicenseUpdates()
    {
        try
        {
            var updates = await _licenser.ObtainUpdates(Flavor.DeviceLicenses);

            if (!_wasLicenseDialogOpened)
            {
                LicenseUpdates = updates;
            }
        }
        catch (FriendlyException)
        {
        }
    }

    /// <summary>
    /// Any open license dialog is told that the device went away before the base class releases its
    /// resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _openLicenseDialog?.NotifyDeviceRemoved();
        }

        base.Dispose(disposing);
    }

    public RealDeviceCardViewModel(
        ILocalDeviceFlavor flavor,
        IProfilesManager profilesManager,
        IDeviceLicenser licenser,
        IMessagingInteractions messagingInteractions,
        IClipboardService clipboardService,
        IEthernetConnectorViewModelFactory ethernetConnectorFactory,
        ITelemetryService telemetryService)
        : base(_titleFirst, GetCardTitle(flavor))
    {
        _profilesManager = profilesManager;
        _licenser = licenser;
        _messagingInteractions = messagingInteractions;
        _clipboardService = clipboardService;
        _telemetryService = telemetryService;
        _dialogSubscriptions.DisposeWith(Cleanup);

        // Only the model tested here gets an Ethernet connector. For every other model
        // EthernetConnector stays null, and each use of it below is null-conditional.
        EthernetConnector = flavor.Model == Model.TTX
            ? ethernetConnectorFactory.Create()
            : null;
        EthernetConnector?.DisposeWith(Cleanup);

        _flavorSubject = new Subject<ILocalDeviceFlavor>()
            .DisposeWith(Cleanup);

        _flavorSubject.ToProperty(this, x => x.Flavor, out _flavor, flavor, scheduler: RxSchedulers.MainThreadScheduler);

        // Serial number and resolution together select the stored profile. Switch drops the
        // previous profile stream whenever either value changes, so Profile follows the current
        // pair and stays null until the first emission.
        this.WhenAnyValue(
                x => x.Flavor.SerialNumber,
                x => x.SelectedResolution,
                (string serial, Resolution resolution) => new LocalProfileTagger(serial, resolution.ToString())
            ).Select(tagger => _profilesManager.ObserveLocalProfile(tagger))
            .Switch()
            .ToProperty(this, x => x.Profile, out _profile, scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(Cleanup);

        this.WhenAnyValue(x => x.Profile)
            .WhereNotNull()
            .Select(p =>
            {
                // Worked cases: with no channels, or none of them high, the text is "None"/" of
                // the"; with 8 of 8 high it is "All"/" the"; with 3 of 8 it is "3 of 8" plus empty
                // normal text. While Profile is null, WhereNotNull keeps the last text, which
                // starts as two empty strings.
                var channelsHighCount = p.Channels.Count(ch => ch.IsHighImpedance);
                var channelsCount = p.Channels.Count;
                return (channelsHighCount, channelsCount) switch
                {
                    (_, 0) or (0, > 0) => _forceLowCountText,
                    var (high, total) when high == total => _forceHighCountText,
                    var (high, total) => new($"{high} of {total}", string.Empty)
                };
            })
            .ToProperty(this, x => x.DefaultHighImpedanceChannels, out _defaultHighImpedanceChannels, initialValue: new("", ""));

        // A forced mode overrides the profile-derived text, and any other mode falls back to it.
        this.WhenAnyValue(x => x.ForceImpedance, x => x.DefaultHighImpedanceChannels, (mode, def) => mode switch
        {
            ForceImpedanceMode.High => _forceHighCountText,
            ForceImpedanceMode.Low => _forceLowCountText,
            _ => def
        }).ToProperty(this, x => x.HighImpedanceChannels, out _highImpedanceChannels)
            .DisposeWith(Cleanup);

        // The same precedence applies here: a forced mode decides outright. Otherwise the result
        // is true only if the profile has a high-impedance channel, and false when there is no
        // profile.
        this.WhenAnyValue(
                x => x.ForceImpedance,
                x => x.Profile,
                (mode, profile) => mode switch
                {
                    ForceImpedanceMode.High => true,
                    ForceImpedanceMode.Low => false,
                    _ => profile?.Channels.Any(ch => ch.IsHighImpedance)
                        == true
                })
            .ToProperty(this, x => x.AnyChannelStartsInHighImpedance, out _anyChannelStartsInHighImpedance)
            .DisposeWith(Cleanup);

        // Only a FailedDeviceFlavor yields a message, and any other flavor clears it.
        this.WhenAnyValue(x => x.Flavor)
            .Select(f => f is FailedDeviceFlavor e ? e.ErrorMessage : null)
            .ToProperty(this, x => x.ErrorMessage, out _errorMessage)
            .DisposeWith(Cleanup);

        this.WhenAnyValue(x => x.Flavor)
            .Subscribe(Refresh)
            .DisposeWith(Cleanup);

        // Writes the chosen impedance mode into the flavor object. It writes again whenever Flavor
        // is replaced, so a new flavor object does not keep a stale mode.
        this.WhenAnyValue(x => x.Flavor, x => x.ForceImpedance, (flv, forceMode) => (flv, forceMode))
            .Subscribe(x => x.flv.ForceImpedance = x.forceMode)
            .DisposeWith(Cleanup);

        // The resolution is copied into the flavor before Refresh runs, so Refresh sees the new
        // value.
        this.WhenAnyValue(x => x.Flavor, x => x.SelectedResolution, (flv, resolution) => (flv, resolution))
            .Subscribe(x =>
            {
                x.flv.Resolution = x.resolution;
                Refresh(x.flv);
            })
            .DisposeWith(Cleanup);

        this.WhenAnyValue(x => x.Flavor.Edition)
            .Select(edition => edition == Edition.HighRes)
            .ToProperty(this, x => x.IsHighResAvailable, out _isHighResAvailable)
            .DisposeWith(Cleanup);

        // For this model, IsHighRes and SelectedResolution mirror each other. RaiseAndSetIfChanged
        // ignores equal values, which stops the round trip after one hop instead of looping.
        if (((IDeviceFlavor.IHasLicense)Flavor).Model == Model.TTX)
        {
            this.WhenAnyValue(x => x.IsHighRes)
                .Subscribe(highResMode =>
                {
                    SelectedResolution = highResMode ? Resolution.HighResA : Resolution.Standard;
                })
                .DisposeWith(Cleanup);

            this.WhenAnyValue(x => x.SelectedResolution)
                .Subscribe(resolution => { IsHighRes = resolution == Resolution.HighResA; })
                .DisposeWith(Cleanup);
        }

        _profileExistsRefresh = new Subject<Unit>().DisposeWith(Cleanup);

        // StartWith makes the refresh side emit at once, so CombineLatest produces a value as soon
        // as Profile does.
        this.WhenAnyValue(x => x.Profile)
            .CombineLatest(_profileExistsRefresh.StartWith(Unit.Default), (profile, _) => profile?.Exists == true)
            .ToProperty(this, x => x.ProfileExists, out _profileExists, scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(Cleanup);

        // Connect is enabled only for a non-null flavor that is not a FailedDeviceFlavor, and its
        // errors are shown as messages.
        Connect = ReactiveCommand.Create(ConnectImpl, this.WhenAnyValue(x => x.Flavor)
                .Select(f => f is not null and not FailedDeviceFlavor))
            .HandleErrorsAsMessages(_ => "Could not connect",
                e => $"Could not connect to Time Tagger:\r\n\r\n{e.Message}", _messagingInteractions, Cleanup);

        // The note appears only while updates exist and no license dialog is open.
        this.WhenAnyValue(x => x.HasLicenseUpdate)
            .Subscribe(hasUpdate => ShowLicenseNote = hasUpdate && _openLicenseDialog is null)
            .DisposeWith(Cleanup);

        // Both license commands can run only for a LocalDeviceFlavor.
        ObtainLicense = ReactiveCommand.CreateFromTask(ObtainLicenseUpdates,
                this.WhenAnyValue(x => x.Flavor).Select(f => f is LocalDeviceFlavor));

        OpenLicenseDialog = ReactiveCommand.Create(OpenLicenseDialogImpl,
                this.WhenAnyValue(x => x.Flavor).Select(f => f is LocalDeviceFlavor))
            .HandleErrorsAsMessages(
                _ => "Device licenses",
                e => $"Could not open the license dialog: {e.Message}",
                _messagingInteractions,
                Cleanup);

        // Erase is enabled only while ProfileExists is true, which requires a non-null Profile by
        // the time EraseProfileImpl runs.
        Erase = ReactiveCommand.CreateFromTask(EraseProfileImpl, this.WhenAnyValue(x => x.ProfileExists))
            .HandleErrorsAsMessages(
                _ => "Erase profile",
                e => $"Failed to erase the profile: {e.Message}",
                _messagingInteractions,
                Cleanup);

        // The saved settings for this serial number are loaded after the pipelines are wired. When
        // none are stored, DeviceConfiguration.Default is used.
        var cfg = _profilesManager.GetDeviceConfiguration(flavor.SerialNumber) ?? DeviceConfiguration.Default;

        // The saved link is selected before the Ethernet write-back subscription exists, so that
        // subscription's first value is this loaded link, which Skip(1) drops. Switch follows only
        // the selected option's configuration, and DistinctUntilChanged prevents repeated writes
        // of the same link.
        EthernetConnector?.TrySelect(cfg.EthernetLink);

        // This is set before the resolution write-back subscription below. That subscription's
        // first, immediate emission therefore stores this loaded value rather than a default.
        SelectedResolution = cfg.Resolution;

        // Update the profile when certain settings change.
        this.WhenAnyValue(x => x.EthernetConnector, x => x.EthernetConnector!.SelectedOption,
                (ctr, _) => ctr?.SelectedOption)
            .Select(opt => opt switch
            {
                EthernetConnectionOptionViewModel option => option.Configuration,
                _ => Observable.Return<EthernetLinkConfiguration?>(null)
            })
            .Switch()
            .Skip(1)
            .DistinctUntilChanged()
            .Subscribe(link => _profilesManager.UpdateDeviceConfiguration(flavor.SerialNumber,
                cfg => cfg with { EthernetLink = link }))
            .DisposeWith(Cleanup);

        // Every resolution change, including the immediate first value, is saved for this serial
        // number.
        this.WhenAnyValue(x => x.SelectedResolution)
            .Subscribe(resolution => _profilesManager.UpdateDeviceConfiguration(flavor.SerialNumber,
                cfg => cfg with { Resolution = resolution }))
            .DisposeWith(Cleanup);

        // Editions other than Enterprise fall back to Standard. The resolution write-back is
        // already subscribed, so this fallback is saved too.
        this.WhenAnyValue(x => x.IsHighResAvailable)
            .Where(highResAvailable => !highResAvailable)
            .Subscribe(_ => SelectedResolution = Resolution.Standard)
            .DisposeWith(Cleanup);
    }

    public ReactiveCommand<Unit, Unit> Connect { get; }

    public ReactiveCommand<Unit, Unit> ObtainLicense { get; }
    public ReactiveCommand<Unit, Unit> OpenLicenseDialog { get; }
    public ReactiveCommand<Unit, Unit> Erase { get; }

    /// <summary>
    /// Disposed together with Cleanup.
    /// </summary>
    private readonly SerialDisposable _dialogSubscriptions = new();

    /// <summary>
    /// The Ethernet link chosen in the connector is stored on the flavor before Activate runs, so
    /// the activation context carries it.
    /// </summary>
    private void ConnectImpl()
    {
        if (EthernetConnector?.SelectedOption is EthernetConnectionOptionViewModel option)
        {
            Flavor.EthernetLink = option.CreateEthernetLinkInfo();
        }

        Activate(new ActivationContext(Flavor, Profile));
    }

    public record struct ImpedanceModeText(string Bold, string Normal);

    public ImpedanceModeText HighImpedanceChannels => _highImpedanceChannels.Value;
    private readonly ObservableAsPropertyHelper<ImpedanceModeText> _highImpedanceChannels;

    private ImpedanceModeText DefaultHighImpedanceChannels => _defaultHighImpedanceChannels.Value;
    private readonly ObservableAsPropertyHelper<ImpedanceModeText> _defaultHighImpedanceChannels;

    public bool AnyChannelStartsInHighImpedance => _anyChannelStartsInHighImpedance.Value;
    private readonly ObservableAsPropertyHelper<bool> _anyChannelStartsInHighImpedance;

    /// <summary>
    /// Nothing changes unless the user confirms. After the erase, the refresh subject is pushed so
    /// ProfileExists re-reads Exists, and then the erase is reported to telemetry.
    /// </summary>
    private async Task EraseProfileImpl()
    {
        if (!await _messagingInteractions.AskForAYesNoDecision(
                "Are you sure you want to reset the profile to its default state?\nThis will delete your configuration for this device.",
                "Reset profile", NotificationSeverity.Warning))
        {
            return;
        }

        Profile.Erase();
        _profileExistsRefresh.OnNext(Unit.Default);

        TrackProfileErased();
    }

    /// <summary>
    /// Removes the prefix regardless of case, so a description "Time Tagger X" yields "X". A
    /// description without the prefix is returned unchanged.
    /// </summary>
    private static string GetCardTitle(ILocalDeviceFlavor flavor)
    {
        var model = ((IDeviceFlavor.IHasLicense)flavor).Model;
        var modelString = model.GetDescription();

        if (modelString.StartsWith("Time Tagger ", StringComparison.InvariantCultureIgnoreCase))
        {
            modelString = modelString["Time Tagger ".Length..];
        }

        return modelString;
    }

    private void TrackProfileErased()
    {
        _telemetryService.SendEvent(new ProfileErasedTelemetryEvent());
    }

    private void SetLicenseUpdates(IReadOnlyList<DeviceLicenseUpdate> updates)
    {
        LicenseUpdates = updates;
    }
}
