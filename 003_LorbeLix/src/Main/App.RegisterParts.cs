/*
 * Gap filled: RegisterParts is called by OnStartup and defined nowhere. It registers with Splat every
 * service, view model and factory that the program resolves through Locator.Current, and the views
 * for the view models that ViewModelViewHost shows. What belongs to a device (channel pool,
 * measurement pool and storage) is read from the active profile when asked for, and the device
 * library is read from InstrumentsContext when asked for, because both come into being later.
 */
using System.IO.Abstractions;
using ReactiveUI;
using Splat;
using Telemetry;
using LorbeLix;
using LorbeLix.ChannelViews;
using LorbeLix.DashboardViews;
using LorbeLix.Device;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Foundation.MemoryMonitoring;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Main;
using LorbeLix.Main.LandingPage;
using LorbeLix.Main.LandingPage.Cards;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.FileWriterMonitor;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Measurements.Base.Fitting.Implementations;
using LorbeLix.MeasurementViews;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Primitives.Interfaces;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;
using LorbeLix.Utilities.ProfileManagement.Legacy;
using LorbeLix.ViewModels;
using LorbeLix.Widgets;
using LorbeLix.Widgets.Charting;

namespace Main;

public partial class App
{
    /// <summary>
    /// Services are registered before views. A factory in RegisterServices may ask for
    /// IMessagingInteractions, which only RegisterViews registers, because those factories are
    /// lazy. This holds as long as none of them is resolved before RegisterViews has run.
    /// </summary>
    private static void RegisterParts(IMutableDependencyResolver services)
    {
        RegisterServices(services);
        RegisterViews(services);
    }

    /// <summary>
    /// Registrations go into services, but Get resolves through Locator.Current, so a lookup finds
    /// them only when services is the resolver behind Locator.Current. The ! in Get only quiets the
    /// compiler's null warning and checks nothing.
    /// </summary>
    internal static void RegisterServices(IMutableDependencyResolver services)
    {
        // Captured once, so every factory below resolves through the resolver that was current
        // when this method ran.
        var locator = Locator.Current;
        T Get<T>() => locator.GetService<T>()!;
        // Reads ActiveProfile anew on every call. A registration follows profile changes only if
        // its factory runs on every resolve (Register), not once (RegisterLazySingleton).
        IProfile Profile() => Get<ProfileHolder>().ActiveProfile;
        var logger = Context.Logger;

        // services
        services.RegisterLazySingleton<ITelemetryService>(() =>
            new TelemetryService(new TimeTaggerTelemetryExporter(InstrumentsContext.MetaTimeTagger), Get<TimeProvider>()));
        // Registered under TimeProvider, the type Get<TimeProvider> asks for. The telemetry
        // factory above reads it only at its first resolve, so registering it afterwards is fine.
        services.RegisterConstant(TimeProvider.System);
        services.RegisterConstant<IFileSystem>(new FileSystem());
        // Constants are built right here, at registration, and the same instance is handed out on
        // every resolve.
        services.RegisterConstant(new SiDirectory());
        services.RegisterConstant(new Graph());
        services.RegisterConstant(new ProfileHolder());
        services.RegisterConstant(new ChartSettings());
        services.RegisterConstant<IMemoryMonitorService>(new MemoryMonitorService(logger));
        services.RegisterConstant<IClipboardService>(new ClipboardService());
        services.RegisterConstant<IRequestShutdown>(new ShutdownHost());
        services.RegisterConstant<IAwakeControl>(new AwakeControl());
        // The four fitting models are built once; the dashboard's fitted parameter source below
        // receives them through this registration.
        services.RegisterConstant(new FittingModels([new LinearFittingModel(), new ExponentialFittingModel(),
            new GaussianFittingModel(), new AntibunchingFittingModel()]));

        // the device and what the active profile holds
        services.Register<IMetaTimeTagger>(() => InstrumentsContext.MetaTimeTagger);
        // Register runs its factory on every resolve, so each lookup returns the pool or storage
        // of whichever profile is active at that moment. The service type is inferred from the
        // property's type, which is what the Get<MeasurementPool> and Get<MeasurementStorage>
        // calls below ask for.
        services.Register(() => Profile().ChannelPool);
        services.Register(() => Profile().MeasurementPool);
        services.Register(() => Profile().MeasurementStorage);
        // As a lazy singleton this keeps the measurement pool it got at first resolve, even if the
        // active profile changes later.
        services.RegisterLazySingleton<IFileWriterForecastService>(() =>
            new FileWriterForecastService(Get<MeasurementPool>(), Get<IFileSystem>(), Get<TimeProvider>(), logger));

        // landing page and shell
        var flavorFactory = new DeviceFlavorFactory(Get<IRequestShutdown>());
        services.RegisterConstant<INetworkDeviceFlavorFactory>(flavorFactory);
        services.RegisterConstant<ILocalDeviceFlavorFactory>(flavorFactory);
        // Reads InstrumentsContext.MetaTimeTagger once, at first resolve, unlike the
        // IMetaTimeTagger registration above, which reads it on every resolve.
        services.RegisterLazySingleton<IDeviceLicenser>(() =>
            new DeviceLicenser(Get<TimeProvider>(), InstrumentsContext.MetaTimeTagger, flavorFactory));
        services.RegisterLazySingleton<IProfilesManager>(() => new LegacyProfilesManager(
            Get<SiDirectory>(), Get<ITelemetryService>(), Get<IMessagingInteractions>(), Get<IFileSystem>()));
        services.RegisterLazySingleton<INetworkDiscoveryFactory>(() =>
            new NetworkDiscovery.Factory(ApplicationSettings.Instance, flavorFactory, new NetworkService()));
        // One SharedNetworkService is created at this factory's first resolve and lives as long as
        // the factory.
        services.RegisterLazySingleton<IEthernetConnectorViewModelFactory>(() => new SharedEthernetConnectorViewModelFactory(
            new SharedNetworkService(new NetworkServiceFactory()), Get<IMessagingInteractions>(), Get<ITelemetryService>(), logger));
        // The first resolve of this factory resolves, in turn, discovery, the profiles manager,
        // the licenser, the Ethernet connector factory and telemetry, so it builds that whole
        // chain. ApplicationSettings.Instance and CommandLine.Instance are passed as they stand.
        services.RegisterLazySingleton(() => new LandingPageViewModelFactory(Get<SiDirectory>(), ApplicationSettings.Instance,
            Get<INetworkDiscoveryFactory>(), Get<IProfilesManager>(), Get<IDeviceLicenser>(), InstrumentsContext.MetaTimeTagger,
            flavorFactory, CommandLine.Instance, Get<IMessagingInteractions>(), Get<IEthernetConnectorViewModelFactory>(),
            Get<ITelemetryService>()));
        services.RegisterLazySingleton(() => new MainViewModelFactory(Get<ProfileHolder>(), Get<Graph>(),
            Get<IAwakeControl>(), Get<IRequestShutdown>(), Get<IMessagingInteractions>()));
        // The bootstrapper sits on top: resolving it builds both view model factories and
        // everything they depend on.
        services.RegisterLazySingleton(() => new AppBootstrapper(Get<LandingPageViewModelFactory>(),
            Get<MainViewModelFactory>(), Get<SiDirectory>(), Get<IMessagingInteractions>()));

        // main view (built once a device is active)
        services.RegisterLazySingleton(() => new MeasurementPoolViewModel(Get<MeasurementStorage>()));
        services.RegisterLazySingleton(() => new ProcessorPoolViewModel());
        services.RegisterLazySingleton(() => new SoftwareClockViewModel(Profile()));
        services.RegisterLazySingleton(() => new ServerConfigurationViewModel(Profile()));
        // Flavor is read once, at first resolve, from the device then held in InstrumentsContext.
        services.RegisterLazySingleton(() => new HomeTabViewModel(InstrumentsContext.MetaTimeTagger.Flavor, Get<IProfilesManager>()));
        services.RegisterLazySingleton(() => new DeviceInputsGridViewModel());
        // The dashboard gets one parameter source, built over the measurement pool of the profile
        // active at first resolve and over the fitting models registered above.
        services.RegisterLazySingleton(() => new DashboardViewModel([new FittedParameterSource(Get<MeasurementPool>(), Get<FittingModels>())]));
        // The four details view models share one service type and are told apart by contract,
        // which is the class name. A lookup must pass that name, and Register makes a new view
        // model on each resolve.
        services.Register<IDeviceDetailsViewModel>(() => new TTSyncDetailsViewModel(), nameof(TTSyncDetailsViewModel));
        services.Register<IDeviceDetailsViewModel>(() => new TT20DetailsViewModel(), nameof(TT20DetailsViewModel));
        services.Register<IDeviceDetailsViewModel>(() => new TTUltraDetailsViewModel(), nameof(TTUltraDetailsViewModel));
        services.Register<IDeviceDetailsViewModel>(() => new TTXDetailsViewModel(), nameof(TTXDetailsViewModel));

        // the measurements offered by the creator (the simulated ones are added by AppBootstrapper)
        services.Register<IMeasurement>(MeasurementFactory.Create<CorrelationMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<CountBetweenMarkersMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<CounterMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<CountrateMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<FileWriterMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<FrequencyCounterMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<FrequencyStabilityMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<HeraldedG2Measurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<Histogram2DMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<HistogramLogBinsMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<HistogramMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<PhaseNoiseMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<PulsePerSecondMonitorMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<ScopeMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<StartStopMeasurement>);
        services.Register<IMeasurement>(MeasurementFactory.Create<TimeDifferencesMeasurement>);

    }

    /// <summary>The WPF parts: message boxes and toasts on the application's dispatcher, and views.</summary>
    private static void RegisterViews(IMutableDependencyResolver services)
    {
        // One toast service is registered as IToastProducer and also wrapped by the messaging
        // interactions, so toasts raised through either route go through the same instance.
        var toasts = new MessagingToastsService(ViewLocator.Current, Context.Logger);
        services.RegisterConstant<IToastProducer>(toasts);
        services.RegisterConstant<IMessagingInteractions>(new DispatcherMessagingInteractions(toasts));
        // One LogControl for the whole program, built when first asked for.
        services.RegisterLazySingleton(() => new LogControl());

        // views shown through ViewModelViewHost
        services.Register<IViewFor<LandingPageViewModel>>(() => new LandingPageView());
        services.Register<IViewFor<MainViewModel>>(() => new MainView());
        services.Register<IViewFor<HomeTabViewModel>>(() => new HomeTabView());
        services.Register<IViewFor<DashboardViewModel>>(() => new DashboardView());
        services.Register<IViewFor<DeviceInputsGridViewModel>>(() => new DeviceInputsGridView());
        // Each details view model registered above by name pairs here with its user control,
        // looked up by view model type.
        services.Register<IViewFor<TT20DetailsViewModel>>(() => new TT20DetailsUserControl());
        services.Register<IViewFor<TTSyncDetailsViewModel>>(() => new TTSyncDetailsUserControl());
        services.Register<IViewFor<TTUltraDetailsViewModel>>(() => new TTUltraDetailsUserControl());
        services.Register<IViewFor<TTXDetailsViewModel>>(() => new TTXDetailsUserControl());
        services.Register<IViewFor<SoftwareClockViewModel>>(() => new SoftwareClockView());
        services.Register<IViewFor<ServerConfigurationViewModel>>(() => new ServerConfigurationView());
        services.Register<IViewFor<ChannelGroupViewModel>>(() => new ChannelGroupView());
        services.Register<IViewFor<ChannelMiniViewModel>>(() => new ChannelMiniView());
        services.Register<IViewFor<ChannelPoolViewModel>>(() => new ChannelPoolView());
        services.Register<IViewFor<ChannelSelectorViewModel>>(() => new ChannelSelectorView());
        services.Register<IViewFor<DerivedChannelEditViewModel>>(() => new DerivedChannelEditView());
        services.Register<IViewFor<PhysicalChannelEditViewModel>>(() => new PhysicalChannelEditView());
        services.Register<IViewFor<MeasurementViewModel>>(() => new MeasurementView());
        services.Register<IViewFor<MeasurementPoolViewModel>>(() => new MeasurementPoolView());
        services.Register<IViewFor<MeasurementMiniViewModel>>(() => new MeasurementMiniView());
        services.Register<IViewFor<MeasurementProgressViewModel>>(() => new MeasurementProgressView());
        services.Register<IViewFor<MeasurementCategoryViewModel>>(() => new MeasurementCategoryView());
        services.Register<IViewFor<MeasurementConfigurationViewModel>>(() => new MeasurementConfigurationView());
        services.Register<IViewFor<ProcessorPoolViewModel>>(() => new ProcessorPoolView());
        services.Register<IViewFor<ProcessorMiniViewModel>>(() => new ProcessorMiniView());
        services.Register<IViewFor<ProcessorConfigurationViewModel>>(() => new ProcessorConfigurationView());
        services.Register<IViewFor<CombinationsProcessorConfigurationViewModel>>(() => new CombinationsProcessorConfigurationView());
        services.Register<IViewFor<WeightedAverageProcessorConfigurationViewModel>>(() => new WeightedAverageProcessorConfigurationView());

        // dialogs shown through IMessagingInteractions.ShowCustomDialog
        services.Register<IViewFor<LorbeLix.Main.LandingPage.Cards.DeviceLicensing.DeviceLicenseDialogViewModel>>(() =>
            new LorbeLix.Main.LandingPage.Cards.DeviceLicensing.DeviceLicenseDialog());
        services.Register<IViewFor<LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.CustomEthernetConnectionDialogViewModel>>(() =>
            new CustomEthernetConnectionDialog());
    }
}
