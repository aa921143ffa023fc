/*
 * Runs the application's lifetime. On startup it routes ReactiveUI and dispatcher exceptions to
 * Context.Catcher, registers services with Splat, and installs an invariant culture that groups
 * digits with a plain space. It then prepares licences, charting, skins and InstrumentsContext,
 * starts the memory monitor and shows the bootstrapper window. Emergency shutdowns and incidents
 * are shown as modal windows, owned by the main window only once it has a native handle. On exit
 * it saves settings, polls cancelled tasks for up to four seconds while the dispatcher keeps
 * running, then disposes the monitor, the instruments and Context.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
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
using LorbeLix.Foundation;
using LorbeLix.Foundation.MemoryMonitoring;
using LorbeLix.Instruments;
using LorbeLix.Primitives;
using LorbeLix.ViewModels;
using LorbeLix.Widgets;
using LorbeLix.Widgets.Charting;
using Syncfusion.SfSkinManager;

namespace Main;

public partial class App : Application
{
    public static void SetShowSourceInitialsInChannelNumber(DependencyObject element, bool value)
    {
        element.SetValue(ShowSourceInitialsInChannelNumberProperty, value);
    }

    public static bool GetShowSourceInitialsInChannelNumber(DependencyObject element)
    {
        return (bool) element.GetValue(ShowSourceInitialsInChannelNumberProperty);
    }

    /// <summary>
    /// Inherits lets a value set on an ancestor element reach every descendant that doesn't set its
    /// own value; the default is true.
    /// </summary>
    public static readonly DependencyProperty ShowSourceInitialsInChannelNumberProperty =
        DependencyProperty.RegisterAttached(
            "ShowSourceInitialsInChannelNumber",
            typeof(bool),
            typeof(App),
            new FrameworkPropertyMetadata(
                true,
                FrameworkPropertyMetadataOptions.Inherits
            )
        );

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        #region UI

        // ReactiveUI may report errors from any thread, so the handling is scheduled onto the main
        // thread scheduler and the catcher always runs on the UI thread.
        var errorObserver = Observer.Create<Exception>(ex =>
        {
            if (Debugger.IsAttached)
                Debugger.Break();

            RxSchedulers.MainThreadScheduler.Schedule(() => Context.Catcher.HandleUnhandled(ex));
        });

        RxAppBuilder
            .CreateReactiveUIBuilder()
            .WithWpf()
            .WithExceptionHandler(errorObserver) // from here https://www.reactiveui.net/docs/handbook/afterthoughts/exception-handling-changes#handling-errors-in-unhandled-exception-handler.
            .BuildApp();

        AppContext.SetSwitch("Switch.System.Windows.Controls.Grid.StarDefinitionsCanExceedAvailableSpace", true);
        // Subscribed before any window exists, so even a failure during the rest of startup can
        // reach the emergency shutdown dialog.
        Context.Catcher.EmergencyShutdown += SfCatcherOnEmergencyShutdown;

        // Info must be logged before catching UI thread exceptions happens. This way the catcher has the chance to add
        // the latest session information to the incident.
        Context.Logger.LogInformation(new string('=', 100));
        Context.Logger.LogInformation("Application started (version: {Version})", ProductInfo.Instance.Version);

        // With a debugger attached the handler is skipped, so the debugger stops on dispatcher
        // exceptions; otherwise Handled keeps the application running after the catcher reports
        // them.
        if (!Debugger.IsAttached)
            Dispatcher.UnhandledException += (_, e) =>
            {
                Context.Catcher.HandleUnhandled(e.Exception);
                e.Handled = true;
            };

        #endregion

        #region Dependency injection

        // The GetService calls below resolve IMemoryMonitorService, AppBootstrapper and
        // IToastProducer from Splat, so they depend on this registration running first.
        var splatService = Locator.CurrentMutable;
        RegisterParts(splatService);

        #endregion

        #region Culture

        // Create custom digit separator instead of non-breaking space to separate three string triplets in numbers.
        var culture = (CultureInfo) CultureInfo.InvariantCulture.Clone();
        // For example, 1234567 formatted with "N0" becomes "1 234 567".
        culture.NumberFormat.NumberGroupSeparator = " ";

        // The defaults only reach threads created later, so the already running UI thread's
        // cultures are also set directly.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        #endregion

        Keyholder.RegisterLicenses();
        ChartUtilities.PrepareCharting();
        SfSkinManager.ApplyStylesOnApplication = true;
        InstrumentsContext.Initialize();
        InstrumentsContext.StreamBlockSize = CommandLine.Instance.StreamBlockSize;
        // The null-forgiving operator means a missing registration fails here with a
        // NullReferenceException.
        Locator.Current.GetService<IMemoryMonitorService>()!.Start();
        ShowAppBootstrapperWindow();
    }

    private static void ShowAppBootstrapperWindow()
    {
        var appBootstrapperWindow = new AppBootstrapperWindow(Locator.Current.GetService<AppBootstrapper>()!, Locator.Current.GetService<IToastProducer>()!);
        // Setting MainWindow lets the dialogs below use this window as their owner.
        Current.MainWindow = appBootstrapperWindow;
        appBootstrapperWindow.Show();
    }

    private void SfCatcherOnEmergencyShutdown(object? _, EmergencyShutdownEventArgs e)
    {
        Locator.Current.GetService<IMemoryMonitorService>()!.Flush();
        // The event may be raised off the UI thread, so the dialog is shown through
        // Dispatcher.Invoke. ShowDialog blocks until the user closes it, and only then is the
        // event marked handled.
        Dispatcher.Invoke(() =>
        {
            Window? owner = Current.MainWindow;
            // A window that has not been shown has a zero handle, and WPF refuses an unshown
            // window as owner, so in that case the dialog gets no owner.
            var w = new EmergencyShutdownWindow(owner is { } && new WindowInteropHelper(owner).Handle != IntPtr.Zero ? owner : null, e);
            w.ShowDialog();
        });
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);

        // Apply latest setting changes.
        if (ApplicationSettings.IsInstanceCreated)
            ApplicationSettings.Instance.Save();

        // Any failure only produces a message box in in-house builds; in other builds it is
        // silent.
        string exitMessage = null;

        try
        {
            var allTaskCompleted = StopRunningTasks();
            if (!allTaskCompleted)
                exitMessage = "Some tasks do not respond to the stop request and will be terminated forcefully. Please let the developers know.";
        }
        catch (Exception x)
        {
            exitMessage = "Unexpected exception occured during stopping tasks. Please let the developers know.\n\n" + x.Message;
        }

        if (exitMessage is not null)
            if (Context.InHouse)
                MessageBox.Show(exitMessage, ProductInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);

        // Context is disposed last because the logger used just before it belongs to Context.
        Locator.Current.GetService<IMemoryMonitorService>()!.Dispose();
        InstrumentsContext.Dispose();

        Context.Logger.LogInformation("Application stopped");
        Context.Dispose();
    }

    /// <return> True if all tasks completed within the timeout. False if any task timed out. </return>
    private bool StopRunningTasks()
    {
        // TasksToWaitOnExit maps each task to its own cancel action. The shared token is cancelled
        // first, and then every cancel action is called.
        Context.CancelOnExitCancellationTokenSource.Cancel();

        foreach (var cancelAction in Context.TasksToWaitOnExit.Values)
            cancelAction();

        var tasksToWaitOnExit = Context.TasksToWaitOnExit.Keys.ToArray();
        var allTasksCompleted = false;

        // Wait on tasks to stop gracefully.
        const double timeOut = 4; // seconds.
        var watch = DateTime.Now;
        // The non-short-circuit & evaluates both sides. The loop also ends when the elapsed time
        // goes negative, which happens if the system clock moves backwards.
        while (!allTasksCompleted & (DateTime.Now - watch).TotalSeconds is >= 0 and <= timeOut)
        {
            // Wait on UI thread rather than blocking the thread.
            // This is needed for tasks that use dispatcher to update UI.
            Dispatcher.Invoke(() =>
            {
                // Periodically check if all tasks are completed.
                allTasksCompleted = tasksToWaitOnExit.All(task => task.IsCompleted);

                // Each check is followed by a 16 ms pause, giving about 250 checks within the four
                // seconds.
                Thread.Sleep(16);
            }, DispatcherPriority.Background);
        }

        // False means at least one task was still running at the timeout; it is not waited on any
        // further.
        return allTasksCompleted;
    }

    /// <summary> Communicates incidents of interest to the user. </summary>
    public void HandleIncidentOfInterestException(IncidentOfInterestException x)
    {
        // Because of the comparison with true, any other value, null included, shows the window
        // instead.
        if (Context.HomeCaller.IsAutosendEnabled == true)
            Context.HomeCaller.TrySendWarning(x);

        else
        {
            Window? owner = Current.MainWindow;
            var popup = new IncidentOfInterestWindow(owner is { } && new WindowInteropHelper(owner).Handle != IntPtr.Zero ? owner : null, x);
            popup.ShowDialog();
        }
    }
}
