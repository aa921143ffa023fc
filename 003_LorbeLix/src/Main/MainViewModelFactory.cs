using System.Windows;
using ReactiveUI;
using LorbeLix.Dialogs;
using LorbeLix.Dialogs.Settings;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Error;
using LorbeLix.Foundation.Global;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Foundation.Logging;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Foundation.Updater;
using LorbeLix.ViewModels;
using LorbeLix.Instruments.Devices;
using LorbeLix.Graphs;
using LorbeLix.Main.LandingPage;
using LorbeLix.Main.ManagementViewModels;
using LorbeLix.Main.ProcessMonitoring;
using LorbeLix.Primitives.Commands;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Primitives.Interfaces;
using LorbeLix.ServerApi;
using LorbeLix.Utilities.FileDialogLocationTracking;
using LorbeLix.Utilities.ProfileManagement;
using Splat;
using LorbeLix.Foundation.MemoryMonitoring;

namespace LorbeLix.Main;

/// <summary>
/// Builds the main screen's model from the active profile plus services resolved from the Splat
/// locator when Create is called.
/// </summary>
public class MainViewModelFactory(
    ProfileHolder profileHolder,
    Graph graph,
    IAwakeControl awakeControl,
    IRequestShutdown shutdownHost,
    IMessagingInteractions messaging)
{
    public MainViewModel Create()
    {
        var profile = profileHolder.ActiveProfile;
        // Telemetry and memory monitor come from the locator rather than the constructor, so they
        // are null when not registered and are passed on as such.
        var telemetry = Locator.Current.GetService<ITelemetryService>();
        var memoryMonitor = Locator.Current.GetService<IMemoryMonitorService>();

        var vm = new MainViewModel(
            profile,
            graph,
            awakeControl,
            shutdownHost,
            messaging,
            telemetry,
            memoryMonitor);
        // Initialize runs before the model is returned, so callers always get an initialized
        // model.
        vm.Initialize();
        return vm;
    }
}
