/*
 * Holds the services a landing page view model needs and passes them to each new
 * LandingPageViewModel that Create builds. The constructor receives eleven dependencies and keeps
 * each one in a field. The clipboard service is the exception: it is not injected but looked up
 * from Splat's Locator.Current on every Create call, so each view model gets whatever the locator
 * returns at that moment. Every view model made by one factory receives the same instances of the
 * other services.
 */
using Splat;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main.LandingPage.Cards;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage;

/// <summary>
/// Factory for creating LandingPageViewModel instances.
/// </summary>
public class LandingPageViewModelFactory
{
    /// <summary>
    /// Stores each argument exactly as given and checks none of them for null, so a null dependency
    /// is handed on unchanged to every view model that Create builds.
    /// </summary>
    public LandingPageViewModelFactory(
        SiDirectory siDirectory,
        ApplicationSettings settings,
        INetworkDiscoveryFactory networkDiscoveryFactory,
        IProfilesManager profilesManager,
        IDeviceLicenser deviceLicenser,
        IMetaTimeTagger metaTimeTagger,
        INetworkDeviceFlavorFactory deviceFlavorFactory,
        CommandLine commandLine,
        IMessagingInteractions messagingInteractions,
        IEthernetConnectorViewModelFactory ethernetConnectorFactory,
        ITelemetryService telemetryService
    )
    {
        this.siDirectory = siDirectory;
        this.settings  = settings;
        this.networkDiscoveryFactory = networkDiscoveryFactory;
        this.profilesManager = profilesManager;
        this.deviceLicenser = deviceLicenser;
        this.metaTimeTagger = metaTimeTagger;
        this.deviceFlavorFactory = deviceFlavorFactory;
        this.commandLine = commandLine;
        this.messagingInteractions = messagingInteractions;
        this.ethernetConnectorFactory = ethernetConnectorFactory;
        this.telemetryService = telemetryService;
    }

    /// <summary>
    /// These fields are assigned only in the constructor and read only by Create. Create forwards
    /// them in the order the LandingPageViewModel constructor takes them, with the located
    /// clipboard service placed between messagingInteractions and ethernetConnectorFactory.
    /// </summary>
    private SiDirectory siDirectory;
    private ApplicationSettings      settings;
    private INetworkDiscoveryFactory networkDiscoveryFactory;
    private IProfilesManager         profilesManager;
    private IDeviceLicenser          deviceLicenser;
    private IMetaTimeTagger          metaTimeTagger;
    private INetworkDeviceFlavorFactory deviceFlavorFactory;
    private CommandLine commandLine;
    private IMessagingInteractions messagingInteractions;
    private IEthernetConnectorViewModelFactory ethernetConnectorFactory;
    private ITelemetryService telemetryService;

    /// <summary>
    /// Creates a new instance of <see cref="LandingPageViewModel"/>.
    /// </summary>
    /// <returns>A new landing page view model.</returns>
    public LandingPageViewModel Create()
        => new(
            siDirectory,
            settings,
            networkDiscoveryFactory,
            profilesManager,
            deviceLicenser,
            metaTimeTagger,
            deviceFlavorFactory,
            commandLine,
            messagingInteractions,
            Locator.Current.GetService<IClipboardService>(),
            ethernetConnectorFactory,
            telemetryService
         );
}
