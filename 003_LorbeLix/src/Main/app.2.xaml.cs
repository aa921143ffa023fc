/*
 * The WPF application class sets up the program's services at startup and tears them down at exit.
 * OnStartup wires ReactiveUI and dispatcher exceptions into Context.Catcher, registers services
 * through Splat, and fixes a shared number culture. It then starts the instrument and
 * memory-monitor services and shows the bootstrapper window. OnExit saves settings and cancels and
 * waits for registered tasks for about four seconds, keeping the dispatcher pumping, before
 * disposing services. The incident-of-interest and emergency-shutdown handlers each show a modal
 * dialog, owned by the main window only when that window has a native handle.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Abstractions;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Builder;
using Splat;
using LorbeLix;
using LorbeLix.ChannelViews;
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
using LorbeLix.Measurements.Base;
using LorbeLix.MeasurementViews;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Primitives.Interfaces;
using LorbeLix.Utilities;
using LorbeLix.Utilities.NetworkDiscovery;
using LorbeLix.Utilities.ProfileManagement;
using LorbeLix.Utilities.ProfileManagement.Legacy;
using LorbeLix.ViewModels;
using LorbeLix.Widgets;
using LorbeLix.Widgets.Charting;
using Syncfusion.SfSkinManager;
using Testably.Abstractions;

namespace Main;

/// <summary>
///     Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Inherits is set, so a value set on a container flows down to its descendants unless one
    /// overrides it; the default is true.
    /// </summary>
    public static readonly DependencyProperty ShowSourceInitialsInChannelNumberProperty =
        DependencyProperty.RegisterAttached("ShowSourceInitialsInChannelNumber", typeof(bool), typeof(App),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetShowSourceInitialsInChannelNumber(DependencyObject element, bool value)
    {
        element.SetValue(ShowSourceInitialsInChannelNumberProperty, value);
    }

    public static bool GetShowSourceInitialsInChannelNumber(DependencyObject element)
    {
        return (bool)element.GetValue(ShowSourceInitialsInChannelNumberProperty);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ReactiveUI passes unhandled exceptions to this observer; it breaks into an attached
        // debugger, then schedules Catcher handling on the main-thread scheduler instead of the
        // thread that raised the exception.
        var observer = Observer.Create<Exception>(ex =>
        {
            if (Debugger.IsAttached)
                Debugger.Break();

            RxSchedulers.MainThreadScheduler.Schedule(() => { Context.Catcher.HandleUnhandled(ex); });
        });

        RxAppBuilder.CreateReactiveUIBuilder()
            .WithWpf()
            .WithExceptionHandler(observer)
            .BuildApp();

        // The Grid switch is set here so it takes effect before any window is created.
        AppContext.SetSwitch("Switch.System.Windows.Controls.Grid.StarDefinitionsCanExceedAvailableSpace", true);
        Context.Catcher.EmergencyShutdown += OnEmergencyShutdown;


        Context.Logger.LogInformation(
            "====================================================================================================");
        Context.Logger.LogInformation("Application started (version: {Version})", ProductInfo.Instance.Version);


        // Dispatcher exceptions are caught and marked handled only when no debugger is attached;
        // under a debugger they propagate.
        if (!Debugger.IsAttached)
            Dispatcher.UnhandledException += (_, e) =>
            {
                Context.Catcher.HandleUnhandled(e.Exception);
                e.Handled = true;
            };

        var locator = Locator.CurrentMutable;
        // Must run before the GetService calls below, which resolve services from this locator.
        RegisterParts(locator);

        // InvariantCulture is read-only, so it is cloned first; with a space separator, 1234567
        // formatted as "N0" gives "1 234 567".
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberGroupSeparator = " ";
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // The Default* settings only cover threads created later, so the current thread is set
        // explicitly too.
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        Keyholder.RegisterLicenses();
        ChartUtilities.PrepareCharting();
        SfSkinManager.ApplyStylesOnApplication = true;

        InstrumentsContext.Initialize();
        InstrumentsContext.StreamBlockSize = CommandLine.Instance.StreamBlockSize;
        Locator.Current.GetService<IMemoryMonitorService>().Start();
        ShowAppBootstrapperWindow();
    }

    private static void ShowAppBootstrapperWindow()
    {
        // The window becomes MainWindow so later dialogs can use it as their owner.
        var window = new AppBootstrapperWindow(Locator.Current.GetService<AppBootstrapper>(),
            Locator.Current.GetService<IToastProducer>());
        Current.MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);

        // Settings are saved only if an instance already exists, so exit never creates one just to
        // save it.
        if (ApplicationSettings.IsInstanceCreated)
            ApplicationSettings.Instance.Save();


        string? message = null;
        try
        {
            var success = StopRunningTasks();
            if (!success)
                message =
                    "Some tasks do not respond to the stop request and will be terminated forcefully. Please let the developers know.";
        }
        catch (Exception ex)
        {
            message = $"Unexpected exception occured during stopping tasks. Please let the developers know.\n\n" +
                      $"{ex.Message}";
        }

        // Stop failures are shown only for in-house use; otherwise exit carries on silently.
        if (message is not null && Context.InHouse)
        {
            MessageBox.Show(message, ProductInfo.Instance.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        Locator.Current.GetService<IMemoryMonitorService>().Dispose();
        InstrumentsContext.Dispose();
        Context.Logger.LogInformation("Application stopped");
        // Context is disposed last because the steps above still use its logger.
        Context.Dispose();
    }

    private bool StopRunningTasks()
    {
        // The shared token is cancelled first, then every registered stop callback runs; the
        // dictionary maps each task to its stop request.
        Context.CancelOnExitCancellationTokenSource.Cancel();

        foreach (var requestStop in Context.TasksToWaitOnExit.Values) requestStop();

        // A snapshot is taken so that later changes to the dictionary do not affect this wait.
        var tasksToWaitOnExit = Context.TasksToWaitOnExit.Keys.ToArray();

        var timeout = 4; // seconds
        var allTasksCompleted = false;

        var somethingIsRunning = true;
        var before = DateTime.Now;
        // Each pass runs a Background-priority invoke that checks every task and sleeps 16 ms
        // (1000 / 60 in integer math). The loop stops once all tasks are done or elapsed time
        // leaves 0–4 s, which includes the clock moving backwards.
        while (!allTasksCompleted && somethingIsRunning)
        {
            // Wait by keeping the GUI thread alive, because some tasks may request actions on the GUI thread.
            // Create a timeout to ensure that at some point we stop waiting.
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                allTasksCompleted = tasksToWaitOnExit.All(task => task.IsCompleted);
                Thread.Sleep(1000 / 60);
            }));
            var elapsedSeconds = (DateTime.Now - before).TotalSeconds;
            somethingIsRunning = elapsedSeconds >= 0 && elapsedSeconds <= timeout;
        }

        // Returns false when the timeout ended the wait with tasks still running.
        return allTasksCompleted;
    }

    public void HandleIncidentOfInterestException(IncidentOfInterestException x)
    {
        // A null autosend setting counts as disabled, so the dialog is shown instead.
        if (Context.HomeCaller.IsAutosendEnabled.GetValueOrDefault())
            Context.HomeCaller.TrySendWarning(x);
        else
        {
            var owner = Current.MainWindow;
            // A MainWindow that has never been shown has a zero handle, so the dialog is opened
            // without an owner.
            var ownerHandle = owner != null
                ? new WindowInteropHelper(owner).Handle
                : IntPtr.Zero;
            if (ownerHandle == IntPtr.Zero)
                owner = null;
            new IncidentOfInterestWindow(owner, x).ShowDialog();
        }
    }

    private void OnEmergencyShutdown(object? sender, EmergencyShutdownEventArgs e)
    {
        // Memory-monitor data is flushed before the blocking dialog appears.
        Locator.Current.GetService<IMemoryMonitorService>().Flush();

        // Invoke marshals the dialog onto the UI thread and blocks the raising thread until it
        // closes.
        Dispatcher.Invoke(() =>
        {
            var owner = Current.MainWindow;
            var ownerHandle = owner != null
                ? new WindowInteropHelper(owner).Handle
                : IntPtr.Zero;
            if (ownerHandle == IntPtr.Zero)
                owner = null;

            new EmergencyShutdownWindow(owner, e).ShowDialog();
        });

        // The event is marked handled only after the dialog has been dismissed.
        e.Handled = true;
    }
}
