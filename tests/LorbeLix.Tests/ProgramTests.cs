/*
 * Joins the program's services the way its start-up does, then drives the landing page, workspace
 * reset, device cards, network browser and update check through them without WPF. The static
 * constructor runs once, before the first test. It touches ReactiveUI's scheduler, starts the
 * device context if needed, registers the program's services and then registers Answers for
 * messaging, so every later Get resolves these registrations. OnMainThread builds objects on the
 * current-thread scheduler, and WaitFor polls a condition because much of the work completes on
 * other threads. LicensedServers and CountedProbes wrap the registered network flavor factory, and
 * Answers replies to every message with a fixed value.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Foundation.MemoryMonitoring;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Main.LandingPage;
using LorbeLix.Main.LandingPage.Cards;
using LorbeLix.Main.LandingPage.NetworkBrowser;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;
using LorbeLix.Widgets;
using LorbeLix.ViewModels;
using ReactiveUI;
using Splat;
using AccessMode = ElriVik.TimeTagger.AccessMode;
using TimeTaggerNetwork = ElriVik.TimeTagger.TimeTaggerNetwork;

namespace LorbeLix.Tests;

/// <summary>
/// The program as App.OnStartup joins it: ReactiveUI, the device library and the services of
/// RegisterParts (its views, message boxes and toasts are WPF, which does not load here; messages
/// are answered by <see cref="Answers"/>). Work that the program posts to the dispatcher
/// is run on the test's thread once the scheduling step is done (<see cref="OnMainThread{T}"/>).
/// </summary>
[Collection(nameof(MeasurementsTests))]
public class ProgramTests
{
    /// <summary>
    /// Shared by every test: the static constructor registers it, and tests set YesNo on it to
    /// accept or refuse confirmations. Being static, a value set by one test carries into the tests
    /// after it.
    /// </summary>
    internal static readonly Answers Messaging = new();

    static ProgramTests()
    {
        // Reading RxApp.MainThreadScheduler runs ReactiveUI's static set-up before any service is
        // registered; the value itself is discarded.
        _ = RxApp.MainThreadScheduler;
        // Initialises the device context only when no earlier test class in the collection has
        // done so already.
        if (InstrumentsContext.MetaTimeTagger is null) InstrumentsContext.Initialize();
        global::Main.App.RegisterServices(Locator.CurrentMutable);
        // Registered after RegisterServices so that Splat, which resolves a single service to its
        // last registration, hands out Answers instead of the program's WPF messaging.
        Locator.CurrentMutable.RegisterConstant<IMessagingInteractions>(Messaging);
    }

    /// <summary>
    /// The null-forgiving operator hides a missing registration here; an unregistered type yields
    /// null and fails where it is first used.
    /// </summary>
    internal static T Get<T>() => Locator.Current.GetService<T>()!;

    internal static T OnMainThread<T>(Func<T> build)
    {
        T result = default!;
        // When no work is already running on it, Scheduler.CurrentThread runs the action before
        // Schedule returns, together with any work the action queues on it. This means result is
        // set on return, and work queued during build has already run.
        Scheduler.CurrentThread.Schedule(() => result = build());
        return result;
    }

    internal static void WaitFor(Func<bool> condition)
    {
        // Polls at most 400 times with 50 ms sleeps, about 20 s in all. The final assertion checks
        // once more, so a condition that turns true during the last sleep still passes.
        for (var i = 0; i < 400 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Each call makes a new, uniquely named folder under the temp path, so no two tests share a
    /// workspace.
    /// </summary>
    internal static string NewFolder() => Directory.CreateTempSubdirectory("lorbelix-").FullName;

    /// <summary>A profile of the virtual device in a new workspace, as the landing page loads it.</summary>
    internal static (IProfilePreview Preview, IProfile Profile) NewProfile()
    {
        var profiles = Get<IProfilesManager>();
        // The shared profile manager is pointed at an empty workspace first, so the profile below
        // is added rather than found.
        profiles.SetWorkspaceRoot(NewFolder());
        var preview = profiles.AddOrGetLocalProfile(new VirtualProfileTagger());
        return (preview, preview.LoadFullProfile(new VirtualDeviceFlavor()));
    }

    [Fact]
    public void TheStartChainShowsTheLandingPageWithTheSimulatedDeviceAndActivatesTheVirtualDevice()
    {
        Assert.NotNull(Get<IMemoryMonitorService>());
        Assert.NotNull(Get<ITelemetryService>());
        // Resolved inside OnMainThread so that work the bootstrapper queues on the current thread
        // while it is built has run before its content is read.
        var bootstrapper = OnMainThread(Get<AppBootstrapper>);
        var landingPage = Assert.IsType<LandingPageViewModel>(bootstrapper.ContentViewModel);
        // A new workspace keeps this page's profiles apart from those left by earlier tests.
        landingPage.WorkspaceRoot = NewFolder();

        // The simulated device appears as a failed card with serial SIM-0001; the card is polled
        // for because the page finds devices in the background.
        WaitFor(() => landingPage.Cards.OfType<FailedDeviceCardViewModel>().Any(card => card.SerialNumber == "SIM-0001"));
        // Execute returns a cold observable, so the command only runs once Subscribe is called.
        landingPage.ActivateVirtual.Execute().Subscribe();

        // What AppBootstrapper does before MainViewModelFactory.Create (the main view model holds
        // WPF commands, so it is not built here): the virtual device's profile is active, with the
        // simulated measurements offered and the simulation channels in its channel pool.
        WaitFor(() => Get<ProfileHolder>().IsProfileSet && Locator.Current.GetServices<IMeasurement>().OfType<DlsMeasurement>().Any());
        Assert.True(InstrumentsContext.MetaTimeTagger.Virtual);
        Assert.Contains(Get<ProfileHolder>().ActiveProfile.ChannelPool.AvailableChannels.List.Items, channel => channel.ChannelType == ChannelType.Virtual);
    }

    [Fact]
    public void SelectVirtualOnTheCommandLineActivatesTheVirtualDeviceOnItsOwn()
    {
        // Built by hand instead of resolved, so that a command line with --select-virtual and its
        // own workspace can be passed in; every other argument is a registered service.
        var factory = new LandingPageViewModelFactory(Get<SiDirectory>(), ApplicationSettings.Instance, Get<INetworkDiscoveryFactory>(),
            Get<IProfilesManager>(), Get<IDeviceLicenser>(), InstrumentsContext.MetaTimeTagger, Get<INetworkDeviceFlavorFactory>(),
            new CommandLine(["LorbeLix.exe", "--select-virtual", "--workspace", NewFolder()]), Messaging,
            Get<IEthernetConnectorViewModelFactory>(), Get<ITelemetryService>());
        var activated = new List<ActivationContext>();

        using var landingPage = OnMainThread(() =>
        {
            var page = factory.Create();
            // Subscribed inside the same scheduled action as Create. Work that Create queues on
            // the current thread therefore runs only after this subscription exists, and an
            // activation raised by that work is not missed.
            page.CardActivated.Subscribe(activated.Add);
            return page;
        });

        WaitFor(() => activated.Count == 1);
        Assert.IsType<VirtualDeviceFlavor>(activated[0].Device);
        Assert.True(InstrumentsContext.MetaTimeTagger.IsDeviceAutoSelected);
    }

    [Fact]
    public void AWorkspaceIsSelectedAndResetOnlyWhenTheUserAgrees()
    {
        // Create is passed as a method group and invoked by OnMainThread.
        using var landingPage = OnMainThread(Get<LandingPageViewModelFactory>().Create);
        var workspace = NewFolder();
        // Answers SelectWorkspaceInteraction with the new folder, as the user's choice would.
        landingPage.SelectWorkspaceInteraction.RegisterHandler(interaction => interaction.SetOutput(workspace));
        landingPage.SelectWorkspaceCommand.Execute().Subscribe();
        Assert.Equal(workspace, landingPage.WorkspaceRoot);
        // Saving a profile writes files into the workspace, so the resets below have something to
        // delete.
        Get<IProfilesManager>().AddOrGetLocalProfile(new VirtualProfileTagger()).LoadFullProfile(new VirtualDeviceFlavor()).Save();
        Assert.NotEmpty(Directory.GetFileSystemEntries(workspace));

        // With the question refused, ResetWorkspace must leave every file in place.
        Messaging.YesNo = false;
        landingPage.ResetWorkspace.Execute().Subscribe();
        Assert.NotEmpty(Directory.GetFileSystemEntries(workspace));

        Messaging.YesNo = true;
        landingPage.ResetWorkspace.Execute().Subscribe();
        // Once the user agrees, the folder is emptied. Deletion is polled for, and afterwards the
        // manager lists no profiles.
        WaitFor(() => Directory.GetFileSystemEntries(workspace).Length == 0);
        Assert.Empty(Get<IProfilesManager>().Profiles.Items);
    }

    [Fact]
    public void ADisposedDeviceCardAddsNoProfileToTheWorkspaceOpenedAfterIt()
    {
        var profiles = Get<IProfilesManager>();
        profiles.SetWorkspaceRoot(NewFolder());
        var device = InstrumentsTests.LocalDevice();
        // As the landing page builds the card of a licensed local device, which finds or adds its profile.
        var card = OnMainThread(() => new RealDeviceCardViewModel((LocalDeviceFlavor)device.Flavor, profiles, Get<IDeviceLicenser>(),
            Messaging, Get<IClipboardService>(), Get<IEthernetConnectorViewModelFactory>(), Get<ITelemetryService>()));
        // The card finds or adds its profile in the background; waiting here ties that profile to
        // the first workspace.
        WaitFor(() => card.Profile is not null);

        // The card is disposed before the workspace changes. The empty profile list in the new
        // workspace shows that the disposed card no longer adds its device's profile there.
        card.Dispose();
        profiles.SetWorkspaceRoot(NewFolder());

        Assert.Empty(profiles.Profiles.Items);
        // The local device is disposed only after the card that used it.
        device.Dispose();
    }

    [Fact]
    public void TheNetworkBrowserListsReachesConnectsAddsAndRemovesServersOnThisMachine()
    {
        var server = InstrumentsTests.LocalDevice();
        // Each test that opens a port uses its own number (41310, 41311, 41312, 41320), so one
        // test's server or probes cannot reach another's.
        server.StartServer(AccessMode.Control, [], 41310);
        var settings = ApplicationSettings.Instance;
        // Servers run on the simulated device, which carries no licence, so this local device's
        // licences are given to LicensedServers to hand on.
        var flavors = new LicensedServers(((LocalDeviceFlavor)server.Flavor).DeviceLicenses);
        Get<IProfilesManager>().SetWorkspaceRoot(NewFolder());
        // As the landing page builds its network browser.
        using var discovery = new NetworkDiscovery.Factory(settings, flavors, new NetworkService()).Create();
        using var browser = new NetworkBrowserViewModel(settings, discovery, Get<IProfilesManager>(), flavors);

        WaitFor(() => browser.Servers.Any(s => s.AddressAndPort == "127.0.0.1:41310" && !s.IsFailed));
        browser.Servers.Single(s => s.Port == 41310).IsSelected = true;
        var client = new MetaTimeTagger();
        // Wait blocks until the connect command yields its result, whose Device is then selected
        // on a separate MetaTimeTagger acting as the client.
        client.SelectDevice(browser.Connect.Execute().Wait().Device);
        Assert.True(((TimeTaggerNetwork)client.Device).isConnected());

        // A server added by hand where none runs is listed as refused until it is removed.
        browser.ServerEditor.Port = 41311;
        browser.ServerEditor.AddServer.Execute().Subscribe();
        WaitFor(() => browser.Servers.Any(s => s.Port == 41311 && s.ErrorMessage is not null));
        // The null-forgiving operator expects a hand-added server to offer RemoveServer; removing
        // it must also drop it from settings.Servers.
        browser.Servers.Single(s => s.Port == 41311).RemoveServer!.Execute().Subscribe();
        WaitFor(() => browser.Servers.All(s => s.Port != 41311));
        Assert.DoesNotContain(settings.Servers, s => s.Address == "127.0.0.1:41311");
        client.Dispose();
        server.StopServer();
    }

    [Fact]
    public void ResettingAWorkspaceThatDoesNotExistYetCreatesIt()
    {
        var profiles = Get<IProfilesManager>();
        // A subfolder of a new temp folder, so the workspace path does not exist when it is reset.
        var workspace = Path.Combine(NewFolder(), "new workspace");
        profiles.SetWorkspaceRoot(workspace);

        profiles.ResetWorkspace();

        Assert.True(Directory.Exists(workspace));
    }

    [Fact]
    public void AServerRemovedFromTheListIsNoLongerProbed()
    {
        var probes = new CountedProbes("127.0.0.1:41312");
        var settings = ApplicationSettings.Instance;
        using var discovery = new NetworkDiscovery.Factory(settings, probes, new NetworkService()).Create();
        var server = new ApplicationSettings.SavedNetworkServer("127.0.0.1:41312");
        // Adding to settings.Servers is what starts discovery probing this address.
        settings.Servers.Add(server);
        WaitFor(() => probes.Count > 0);

        settings.Servers.Remove(server);
        var count = probes.Count;
        // A refused server is probed again 6 s after each attempt while it is listed.
        Thread.Sleep(TimeSpan.FromSeconds(8));

        // An unchanged count after 8 s, longer than the 6 s retry, shows that the removed server
        // was not probed again.
        Assert.Equal(count, probes.Count);
    }

    [Fact]
    public async Task AServerSavedUnderAHostNameIsReached()
    {
        var server = InstrumentsTests.LocalDevice();
        server.StartServer(AccessMode.Control, [], 41320);
        var flavors = new LicensedServers(((LocalDeviceFlavor)server.Flavor).DeviceLicenses);

        // A host name must resolve through the wrapped factory to a full NetworkDeviceFlavor, not
        // a failed one.
        Assert.IsType<NetworkDeviceFlavor>(await flavors.CreateNetworkDeviceFlavor("localhost:41320", CancellationToken.None));
        server.StopServer();
    }

    [Fact]
    public async Task SkipUpdateCheckAsksForNoUpdate()
    {
        // --simulate-update alone yields a result; adding --skip-update-check makes
        // CheckForUpdatesAsync return null.
        Assert.NotNull(await AppBootstrapper.CheckForUpdatesAsync(new CommandLine(["LorbeLix.exe", "--simulate-update"])));
        Assert.Null(await AppBootstrapper.CheckForUpdatesAsync(new CommandLine(["LorbeLix.exe", "--simulate-update", "--skip-update-check"])));
    }
}

/// <summary>
/// The program's network flavors, behind the licence check: a server on the simulated device, which
/// carries no licence, is reached and read by the program and then given the test's licence.
/// </summary>
internal sealed class LicensedServers(DeviceLicenseSet[] licences) : INetworkDeviceFlavorFactory
{
    /// <summary>
    /// The program's registered factory, resolved when this object is made. Every call is passed on
    /// to it.
    /// </summary>
    private readonly INetworkDeviceFlavorFactory _flavors = ProgramTests.Get<INetworkDeviceFlavorFactory>();

    /// <summary>
    /// A failure carrying exactly the missing-licence message is replaced by a flavor for the same
    /// address with serial SIM-0001, control access and the given licences. Any other result,
    /// successful or failed, is returned unchanged.
    /// </summary>
    public async Task<INetworkDeviceFlavorResult> CreateNetworkDeviceFlavor(string address, CancellationToken cancellationToken) =>
        await _flavors.CreateNetworkDeviceFlavor(address, cancellationToken) switch
        {
            FailedNetworkDeviceFlavor { Error: "A device must have at least one license. (Parameter 'deviceLicenses')" } =>
                new NetworkDeviceFlavor(address, "SIM-0001", AccessMode.Control, licences, ProgramTests.Get<IRequestShutdown>()),
            var flavor => flavor,
        };

    public IDeviceFlavor CreateNetworkMergerDeviceFlavor(IReadOnlyList<INetworkDeviceFlavor> targets) => _flavors.CreateNetworkMergerDeviceFlavor(targets);
}

/// <summary>The program's network flavors, counting the probes of one address.</summary>
internal sealed class CountedProbes(string address) : INetworkDeviceFlavorFactory
{
    private readonly INetworkDeviceFlavorFactory _flavors = ProgramTests.Get<INetworkDeviceFlavorFactory>();
    /// <summary>
    /// Raised from discovery's threads and read from the test's thread, so it is written with
    /// Interlocked and read with Volatile.
    /// </summary>
    private int _count;

    public int Count => Volatile.Read(ref _count);

    public Task<INetworkDeviceFlavorResult> CreateNetworkDeviceFlavor(string probed, CancellationToken cancellationToken)
    {
        // Only probes of the watched address are counted, but every probe still reaches the
        // wrapped factory.
        if (probed == address) Interlocked.Increment(ref _count);
        return _flavors.CreateNetworkDeviceFlavor(probed, cancellationToken);
    }

    public IDeviceFlavor CreateNetworkMergerDeviceFlavor(IReadOnlyList<INetworkDeviceFlavor> targets) => _flavors.CreateNetworkMergerDeviceFlavor(targets);
}

/// <summary>The user's side of the program's messages: a fixed yes/no answer, and what was shown.</summary>
internal sealed class Answers : IMessagingInteractions
{
    /// <summary>
    /// True by default, so confirmations are accepted unless a test sets otherwise.
    /// </summary>
    public bool YesNo { get; set; } = true;
    /// <summary>
    /// Collects the text of errors, notifications and message boxes in the order they are shown.
    /// </summary>
    public List<string> Shown { get; } = [];

    public Task<bool> AskForAYesNoDecision(string message, string caption, NotificationSeverity severity) => Task.FromResult(YesNo);

    public void ShowAnError(string message, string caption, Exception? ex, Microsoft.Extensions.Logging.LogLevel logLevel) => Shown.Add(message);

    public void ShowASubtleNotification(string message, NotificationSeverity severity, int? duration, bool log) => Shown.Add(message);

    /// <summary>
    /// Reports no cancel and answers with YesNo, whatever buttons or default are asked for.
    /// </summary>
    public bool? ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, out bool canceled)
    {
        Shown.Add(messageBoxText);
        canceled = false;
        return YesNo;
    }

    /// <summary>
    /// No dialog is shown. The view model is left untouched and YesNo is returned.
    /// </summary>
    public bool? ShowCustomDialog(IDialogViewModel viewModel) => YesNo;
}
