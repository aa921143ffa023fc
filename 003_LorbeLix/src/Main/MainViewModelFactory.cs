/*
 * Builds the main view model from the active profile, the injected graph, awake, shutdown and
 * messaging services, and three more services resolved from the Splat locator, then initializes
 * it.
 */
using System.Windows;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.ViewModels;
using LorbeLix.Graphs;
using LorbeLix.Main.LandingPage;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Primitives.Interfaces;
using LorbeLix.Utilities.ProfileManagement;
using Splat;
using LorbeLix.Foundation.MemoryMonitoring;
using LorbeLix.Measurements.Base.FileWriterMonitor;

namespace LorbeLix.Main;

public class MainViewModelFactory(
    ProfileHolder profileHolder,
    Graph graph,
    IAwakeControl awakeControl,
    IRequestShutdown shutdownHost,
    IMessagingInteractions messaging)
{
    public MainViewModel Create()
    {
        // The active profile is read on each Create call, not when the factory is constructed.
        var profile = profileHolder.ActiveProfile;
        // Splat's GetService returns null when nothing is registered, so these services may reach
        // the constructor as null.
        var telemetry = Locator.Current.GetService<ITelemetryService>();
        var memoryMonitor = Locator.Current.GetService<IMemoryMonitorService>();

        var vm = new MainViewModel(
            profile,
            graph,
            awakeControl,
            shutdownHost,
            messaging,
            telemetry,
            memoryMonitor,
            Locator.Current.GetService<IFileWriterForecastService>());
        // Initialized before it is returned, so callers always receive a ready instance.
        vm.Initialize();
        return vm;
    }
}
