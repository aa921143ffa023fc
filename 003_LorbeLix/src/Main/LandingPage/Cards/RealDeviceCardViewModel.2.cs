/*
 * A device card's view model for a local instrument: it holds the current device flavor in a
 * reactive property fed by a subject and derives the profile, impedance text, error message and
 * resolution state from it. User choices are written back both to the flavor and to a saved
 * configuration keyed by serial number. Licensing uses two commands: obtaining stores the licenses
 * in a field, and updating applies them and pushes a newly created flavor through the subject,
 * which re-runs every flavor-based pipeline. A static session counter lets only the newest license
 * operation write status text. Connect hands the flavor and profile to Activate, and Erase asks
 * the user before erasing the profile and refreshing ProfileExists.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData.Binding;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards;

public class RealDeviceCardViewModel : DeviceCardViewModel
{
    private readonly IProfilesManager _profilesManager;
    private readonly IDeviceLicenser _licenser;
    private readonly IMessagingInteractions _messagingInteractions;
    private readonly ITelemetryService _telemetryService;

    public EthernetConnectorViewModel? EthernetConnector { get; }

    // ReSharper disable once InconsistentNaming
    private const string _titleFirst = "Time\u2009Tagger";

    /// <summary>
    /// Keyed by serial number and selected resolution; Switch drops the previous key's profile
    /// stream, so only the latest key's updates reach this property.
    /// </summary>
    private readonly ObservableAsPropertyHelper<IProfilePreview?> _profile;

    public IProfilePreview? Profile => _profile.Value;

    /// <summary>
    /// Profile.Exists can change while Profile stays the same object, for example after Erase;
    /// emitting here makes ProfileExists read it again.
    /// </summary>
    private readonly Subject<Unit> _profileExistsRefresh;
    private readonly ObservableAsPropertyHelper<bool> _profileExists;

    public bool ProfileExists => _profileExists.Value;

    public override DateTime? LastAccessed => Profile?.LastModified;

    /// <summary>
    /// After construction, Flavor changes only through this subject, which UpdateLicenseImpl feeds
    /// with a flavor rebuilt from the same serial number.
    /// </summary>
    private readonly Subject<ILocalDeviceFlavor> _flavorSubject;
    private readonly ObservableAsPropertyHelper<ILocalDeviceFlavor> _flavor;

    public ILocalDeviceFlavor Flavor => _flavor.Value;

    #region Force impedance

    public ForceImpedanceMode ForceImpedance
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    #endregion

    #region Acquisition mode

    public Resolution SelectedResolution
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    private readonly ObservableAsPropertyHelper<bool> _isHighResAvailable;

    public bool IsHighResAvailable => _isHighResAvailable.Value;

    /// <summary>
    /// Kept in two-way sync with SelectedResolution only when the constructor saw an HRCounter
    /// model; otherwise nothing links the two.
    /// </summary>
    public bool IsHighRes
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    #endregion

    #region Error state

    private readonly ObservableAsPropertyHelper<string?> _errorMessage;

    public string? ErrorMessage => _errorMessage.Value;

    #endregion

    /// <summary>
    /// Static, so the counter is shared by every card: each license operation takes the next
    /// number, and SetLicenseUpdateState drops writes from any older number, including one started
    /// on another card.
    /// </summary>
    private static int _sessionNumber;

    public bool ShowLicenseUpdateElement { get; private set => this.RaiseAndSetIfChanged(ref field, value); } =
        false;

    public string? LicenseUpdateStatus { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public bool ReadyToUpdateLicense { get; private set => this.RaiseAndSetIfChanged(ref field, value); } =
        false;

    /// <summary>
    /// Flattens the nested license collections returned by the licenser. An empty result or an
    /// exception becomes the status text. A non-empty result replaces _newLicenses, while a failure
    /// leaves its previous content. Every finishing path passes true for readyToUpdateLicense; only
    /// the starting status passes false.
    /// </summary>
    private async Task ObtainNewLicense(bool reportProgress)
    {
        ShowLicenseUpdateElement = true;
        // Incrementing before capturing makes this call the newest session, so status writes from
        // any earlier call still running are ignored from now on.
        _sessionNumber++;
        var sessionNumber = _sessionNumber;
        SetLicenseUpdateState(
            sessionNumber,
            reportProgress
                ? "Obtaining licenses..."
                : "Getting a license...");
        try
        {
            var newLicenses =
                (await _licenser.TryObtainLicenses(reportProgress)).SelectMany(licenses => licenses).ToArray();
            if (newLicenses.Any())
            {
                _newLicenses = newLicenses;
            }
            else
            {
                SetLicenseUpdateState(
                    sessionNumber,
                    "Failed to obtain licenses",
                    true);
                return;
            }
        }
        catch (Exception e)
        {
            SetLicenseUpdateState(
                sessionNumber,
                e.Message,
                true);
            return;
        }

        SetLicenseUpdateState(
            sessionNumber,
            "Obtained " + (_newLicenses.Length > 1 ? "new licenses" : "a new license") + ".",
            true);
    }

    /// <summary>
    /// Run in the background by the UpdateLicence command. It applies the stored licenses, then
    /// rebuilds the flavor from the current serial number so edition-dependent state, such as
    /// IsHighResAvailable, is recomputed.
    /// </summary>
    private void UpdateLicenseImpl()
    {
        _sessionNumber++;
        var sessionNumber = _sessionNumber;
        ShowLicenseUpdateElement = true;
        SetLicenseUpdateState(sessionNumber, "Updating license...");
        try
        {
            // The flag is set inside the try block so the finally block clears it whether the
            // update succeeds or throws.
            InstrumentsContext.MetaTimeTagger.LicenseUpdateInProgress = true;
            _licenser.UpdateLicenses(_newLicenses);
            // Flavor is bound with the main-thread scheduler, so this background push reaches
            // Flavor and its dependents on the main thread.
            _flavorSubject.OnNext(DeviceFlavorFactory.CreateDeviceFlavor(Flavor.SerialNumber));
        }
        catch (Exception e)
        {
            SetLicenseUpdateState(sessionNumber, e.Message);
            return;
        }
        finally
        {
            InstrumentsContext.MetaTimeTagger.LicenseUpdateInProgress = false;
        }

        SetLicenseUpdateState(sessionNumber, "License successfully updated");
    }

    private void SetLicenseUpdateState(
        int sessionNumber, string licenseUpdateStatus, bool readyToUpdateLicense = false)
    {
        // Example: session 3 starts, then session 4; when 3 finishes, 3 < 4 and its text is
        // dropped, while 4's writes pass because the numbers are equal.
        if (sessionNumber < _sessionNumber)
        {
            return;
        }

        LicenseUpdateStatus = licenseUpdateStatus;
        ReadyToUpdateLicense = readyToUpdateLicense;
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public ReactiveCommand<Unit, Unit> Connect { get; }

    // ReSharper disable once MemberCanBePrivate.Global
    public ReactiveCommand<bool, Unit> ObtainLicense { get; }

    // ReSharper disable once MemberCanBePrivate.Global
    public ReactiveCommand<Unit, Unit> UpdateLicence { get; }

    // ReSharper disable once MemberCanBePrivate.Global
    public ReactiveCommand<Unit, Unit> Erase { get; }

    private readonly ObservableAsPropertyHelper<ImpedanceModeText> _highImpedanceChannels;
    private readonly ObservableAsPropertyHelper<ImpedanceModeText> _defaultHighImpedanceChannels;
    private readonly ObservableAsPropertyHelper<bool> _anyChannelStartsInHighImpedance;

    public ImpedanceModeText HighImpedanceChannels => _highImpedanceChannels.Value;

    private ImpedanceModeText DefaultHighImpedanceChannels => _defaultHighImpedanceChannels.Value;

    public bool AnyChannelStartsInHighImpedance => _anyChannelStartsInHighImpedance.Value;

    /// <summary>
    /// These two instances are returned both when impedance is forced and when a profile's channels
    /// are all low or all high.
    /// </summary>
    private readonly ImpedanceModeText _forceLowCountText = new("None", " of the");
    private readonly ImpedanceModeText _forceHighCountText = new("All", " the");

    /// <summary>
    /// Empty until ObtainNewLicense succeeds; UpdateLicenseImpl applies whatever it holds at that
    /// moment.
    /// </summary>
    private DeviceLicense[] _newLicenses = [];

    public RealDeviceCardViewModel
        (
            ILocalDeviceFlavor flavor
,           IProfilesManager profilesManager
,           IDeviceLicenser licenser
,           IMessagingInteractions messagingInteractions
,           IEthernetConnectorViewModelFactory ethernetConnectorFactory
,           ITelemetryService telemetryService
        ) : base(_titleFirst, GetCardTitle(flavor))
    {
        _profilesManager = profilesManager;
        _licenser = licenser;
        _messagingInteractions = messagingInteractions;
        _telemetryService = telemetryService;

        // Only HRCounter models get an Ethernet connector; for other models it stays null and the
        // Ethernet pipelines below only ever see null.
        EthernetConnector = flavor.Model is Model.HRCounter
            ? ethernetConnectorFactory.Create()
            : null;
        EthernetConnector?.DisposeWith(Cleanup);

        _flavorSubject = new Subject<ILocalDeviceFlavor>().DisposeWith(Cleanup);
        // Starts with the constructor's flavor, so Flavor is never null before the pipelines below
        // subscribe.
        _flavorSubject.ToProperty(this, x => x.Flavor, out _flavor, flavor, false, RxSchedulers.MainThreadScheduler);

        this.WhenAnyValue(
                x => x.Flavor.SerialNumber,
                x => x.SelectedResolution,
                (serial, resolution) => new LocalProfileTagger(serial, resolution.ToString()))
            .Select(tagger => _profilesManager.ObserveLocalProfile(tagger))
            .Switch()
            .ToProperty(this, x => x.Profile, out _profile, (IProfilePreview?)null, false,
                RxSchedulers.MainThreadScheduler)
            .DisposeWith(Cleanup);

        // WhereNotNull keeps the last text when Profile becomes null; before any profile arrives
        // the value is an empty pair.
        this.WhenAnyValue(x => x.Profile)
            .WhereNotNull()
            .Select(p =>
            {
                // Example: 3 of 8 channels high gives "3 of 8" with empty normal text; 0 high, or
                // no channels, gives "None"; 8 of 8 gives "All".
                var highImpedanceCount = p.Channels.Count(ch => ch.IsHighImpedance);
                var channelCount = p.Channels.Count;
                if (channelCount == 0 || highImpedanceCount == 0)
                {
                    return _forceLowCountText;
                }

                return highImpedanceCount == channelCount
                    ? _forceHighCountText
                    : new ImpedanceModeText($"{highImpedanceCount} of {channelCount}", string.Empty);
            })
            .ToProperty(this, x => x.DefaultHighImpedanceChannels, out _defaultHighImpedanceChannels,
                new ImpedanceModeText("", ""));

        // A forced mode overrides the profile-derived text; any other mode shows the profile's own
        // count.
        this.WhenAnyValue(
                x => x.ForceImpedance,
                x => x.DefaultHighImpedanceChannels,
                (mode, def) => mode switch
                {
                    ForceImpedanceMode.High => _forceHighCountText,
                    ForceImpedanceMode.Low => _forceLowCountText,
                    _ => def
                })
            .ToProperty(this, x => x.HighImpedanceChannels, out _highImpedanceChannels)
            .DisposeWith(Cleanup);

        // Same override as above for the flag; with no forcing and no profile the result is false.
        this.WhenAnyValue(
                x => x.ForceImpedance,
                x => x.Profile,
                (mode, profile) => mode switch
                {
                    ForceImpedanceMode.High => true,
                    ForceImpedanceMode.Low => false,
                    _ => profile?.Channels.Any(ch => ch.IsHighImpedance) ?? false
                })
            .ToProperty(this, x => x.AnyChannelStartsInHighImpedance, out _anyChannelStartsInHighImpedance)
            .DisposeWith(Cleanup);

        this.WhenAnyValue(x => x.Flavor)
            .Select(f => f is FailedDeviceFlavor failed ? failed.ErrorMessage : null)
            .ToProperty(this, x => x.ErrorMessage, out _errorMessage)
            .DisposeWith(Cleanup);

        // Each new flavor resets SelectedResolution to that flavor's own resolution.
        this.WhenAnyValue(x => x.Flavor)
            .Subscribe(f => SelectedResolution = f.Resolution)
            .DisposeWith(Cleanup);

        this.WhenAnyValue(x => x.Flavor)
            .Subscribe(Refresh)
            .DisposeWith(Cleanup);

        // This writes to the current flavor, including a flavor later pushed through
        // _flavorSubject.
        this.WhenAnyValue(
                x => x.Flavor,
                x => x.ForceImpedance,
                (flv, forceMode) => (flv, forceMode))
            .Subscribe(x => x.flv.ForceImpedance = x.forceMode)
            .DisposeWith(Cleanup);

        this.WhenAnyValue(
                x => x.Flavor,
                x => x.SelectedResolution,
                (flv, resolution) => (flv, resolution))
            .Subscribe(x =>
            {
                // Writes the resolution into the flavor before refreshing, so Refresh sees the
                // updated value.
                x.flv.Resolution = x.resolution;
                Refresh(x.flv);
            })
            .DisposeWith(Cleanup);

        this.WhenAnyValue(x => x.Flavor.Edition)
            .Select(edition => edition == Edition.HighRes)
            .ToProperty(this, x => x.IsHighResAvailable, out _isHighResAvailable)
            .DisposeWith(Cleanup);

        // Checked once against the initial flavor; a later flavor with another model does not add
        // or remove this sync.
        if (Flavor.Model is Model.HRCounter)
        {
            // The two subscriptions echo each other, and RaiseAndSetIfChanged stops the loop
            // because the echoed value equals the stored one.
            this.WhenAnyValue(x => x.IsHighRes)
                .Subscribe(highResMode =>
                    SelectedResolution = highResMode ? Resolution.HighRes : Resolution.Standard)
                .DisposeWith(Cleanup);

            this.WhenAnyValue(x => x.SelectedResolution)
                .Subscribe(resolution => IsHighRes = resolution == Resolution.HighRes)
                .DisposeWith(Cleanup);
        }

        _profileExistsRefresh = new Subject<Unit>().DisposeWith(Cleanup);
        // StartWith lets CombineLatest emit as soon as Profile has a value, without waiting for a
        // refresh.
        this.WhenAnyValue(x => x.Profile)
            .CombineLatest(
                _profileExistsRefresh.StartWith(Unit.Default),
                (profile, _) => profile?.Exists ?? false)
            .ToProperty(this, x => x.ProfileExists, out _profileExists,
                scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(Cleanup);

        // Enabled only for a non-null flavor that is not a FailedDeviceFlavor; errors appear as
        // messages instead of reaching the caller.
        Connect = ReactiveCommand.Create(
                ConnectImpl,
                this.WhenAnyValue(x => x.Flavor).Select(f => f is not null and not FailedDeviceFlavor))
            .HandleErrorsAsMessages(
                _ => "Could not connect",
                e => "Could not connect to Time Tagger:\r\n\r\n" + e.Message,
                _messagingInteractions,
                Cleanup);

        // Obtaining and updating licenses are both enabled only while Flavor is a
        // LocalDeviceFlavor.
        ObtainLicense = ReactiveCommand.CreateFromTask<bool>(
            ObtainNewLicense,
            this.WhenAnyValue(x => x.Flavor).Select(f => f is LocalDeviceFlavor));

        UpdateLicence = ReactiveCommand.CreateRunInBackground(
            UpdateLicenseImpl,
            this.WhenAnyValue(x => x.Flavor).Select(f => f is LocalDeviceFlavor));

        // IncidentOfInterestException failures from the update command are passed to the running
        // application's handler.
        UpdateLicence.ThrownExceptions
            .OfType<IncidentOfInterestException>()
            .Subscribe(e =>
                ((global::Main.App)System.Windows.Application.Current).HandleIncidentOfInterestException(e))
            .DisposeWith(Cleanup);

        // Enabled only while ProfileExists is true, which also guarantees Profile is non-null
        // inside EraseProfileImpl.
        Erase = ReactiveCommand.CreateFromTask(
                EraseProfileImpl,
                this.WhenAnyValue(x => x.ProfileExists))
            .HandleErrorsAsMessages(
                _ => "Erase profile",
                e => "Failed to erase the profile: " + e.Message,
                _messagingInteractions,
                Cleanup);

        // Restores the saved settings for this serial number, or the defaults when none are
        // stored. Setting SelectedResolution here overrides the value the flavor subscription
        // assigned earlier.
        var configuration = _profilesManager.GetDeviceConfiguration(flavor.SerialNumber)
                            ?? DeviceConfiguration.Default;
        EthernetConnector?.TrySelect(configuration.EthernetLink);
        SelectedResolution = configuration.Resolution;

        // Switch follows the configuration stream of whichever option is selected, and a
        // non-Ethernet option yields null. Skip(1) drops the value emitted on subscription so the
        // restored link isn't written straight back. Without a connector, the single null is
        // skipped and nothing is ever saved.
        this.WhenAnyValue(
                x => x.EthernetConnector,
                x => x.EthernetConnector!.SelectedOption,
                (ctr, _) => ctr?.SelectedOption)
            .Select(opt => opt is EthernetConnectionOptionViewModel ethOption
                ? ethOption.Configuration
                : Observable.Return((EthernetLinkConfiguration?)null))
            .Switch()
            .Skip(1)
            .DistinctUntilChanged()
            .Subscribe(link => _profilesManager.UpdateDeviceConfiguration(
                flavor.SerialNumber,
                cfg => cfg with { EthernetLink = link }))
            .DisposeWith(Cleanup);

        // WhenAnyValue emits the current value on subscription, so the restored resolution is
        // saved once immediately, then again on every change.
        this.WhenAnyValue(x => x.SelectedResolution)
            .Subscribe(resolution => _profilesManager.UpdateDeviceConfiguration(
                flavor.SerialNumber,
                cfg => cfg with { Resolution = resolution }))
            .DisposeWith(Cleanup);
    }

    private void ConnectImpl()
    {
        // The link is copied into the flavor only when an Ethernet option is selected; otherwise
        // the flavor's existing link is kept.
        if (EthernetConnector is { SelectedOption: EthernetConnectionOptionViewModel ethOption })
        {
            Flavor.EthernetLink = ethOption.CreateEthernetLinkInfo();
        }

        Activate(new ActivationContext(Flavor, Profile));
    }

    private async Task EraseProfileImpl()
    {
        var isAccepted = await _messagingInteractions.AskForAYesNoDecision(
            "Are you sure you want to reset the profile to its default state?\nThis will delete your configuration for this device.",
            "Reset profile");

        if (!isAccepted)
        {
            return;
        }

        Profile!.Erase();

        // Makes ProfileExists read Exists again, which in turn updates whether Erase is enabled.
        _profileExistsRefresh.OnNext(Unit.Default);
        TrackProfileErased();
    }


    /// <summary>
    /// Strips the leading "Time Tagger " (12 characters, any casing) from the model description,
    /// because the base class already receives _titleFirst as the first part of the title.
    /// </summary>
    private static string? GetCardTitle(ILocalDeviceFlavor flavor)
    {
        var title = flavor.Model.GetDescription();
        const string removedFirst = "Time Tagger ";
        if (title.StartsWith(removedFirst, StringComparison.InvariantCultureIgnoreCase))
        {
            title = title[removedFirst.Length..];
        }

        return title;
    }

    private void TrackProfileErased()
    {
        _telemetryService.SendEvent(new ProfileErasedTelemetryEvent());
    }

    public record struct ImpedanceModeText(string? Bold, string? Normal);

    private record ProfileErasedTelemetryEvent() : TelemetryEvent(1);
}
