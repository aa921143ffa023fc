/*
 * Installs process-wide exception hooks and turns the first fatal exception into a crash report
 * and a forced exit. Unless a debugger is attached, the constructor subscribes to first-chance,
 * unhandled and unobserved-task exceptions. First-chance null-reference and index errors leave a
 * mini dump in a per-user folder. HandleUnhandled lets only its first caller log, call
 * SaveCrashData, raise EmergencyShutdown and, unless a listener set Handled, show a message box
 * before exiting. SaveCrashData writes its files into a desktop folder and records each step's
 * failure in the text report.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace LorbeLix.Foundation;

internal class Catcher : ICatcher
{
    /// <summary>
    /// Spaces are removed so the name can prefix the crash folder and file names, e.g. a product
    /// name "My App" gives "MyAppCrash" and "MyAppDump.dmp".
    /// </summary>
    private static readonly string _productNameSimplified = ProductInfo.Instance.ProductName.Replace(" ", "");
    public static readonly string CrashDataPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), _productNameSimplified + "Crash");
    private static readonly string _firstChanceDumpFileName = _productNameSimplified + "FirstChanceDump.dmp";
    private static readonly string _firstChanceDumpTempDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ProductInfo.Instance.CompanyName,
        ProductInfo.Instance.ProductName);
    private static readonly string _firstChanceDumpTempFilePath = Path.Combine(
        _firstChanceDumpTempDirectory,
        _firstChanceDumpFileName);
    internal static readonly string _firstChanceDumpFilePath = Path.Combine(CrashDataPath, _firstChanceDumpFileName);

    private bool _handleUnhandledStartedAlready;
    private readonly object _handleUnhandledLock = new();
    private static int _firstChanceDumpCollected;
    private static bool FirstChanceDumpCollected
    {
        // Comparing with 1 and swapping in 1 leaves the value unchanged either way, so this is an
        // atomic read that is true once any thread has stored 1.
        get => Interlocked.CompareExchange(ref _firstChanceDumpCollected, 1, 1) == 1;
        set => Interlocked.Exchange(ref _firstChanceDumpCollected, value ? 1 : 0);
    }

    private readonly EmergencyShutdownEventArgs _emergencyShutdownEventArgs = new();

    public Catcher()
    {
        // Don't intercept exceptions to prevent obstructing the Visual Studio debugger
        if (Debugger.IsAttached)
        {
            // Returning here leaves all three exception events unsubscribed, so HandleUnhandled
            // runs only when called directly.
            return;
        }

        // First-chance exceptions handler that collects tiny memory dumps on NullReferenceException and IndexOutOfRangeException for debugging purposes.
        AppDomain.CurrentDomain.FirstChanceException += static (_, e) =>
        {
            try
            {
                switch (e.Exception)
                {
                    case NullReferenceException:
                    case IndexOutOfRangeException:
                        // The folder is created before each dump in case it does not exist yet;
                        // any failure is swallowed so the original exception keeps propagating
                        // normally.
                        Directory.CreateDirectory(_firstChanceDumpTempDirectory);
                        PlatformMethods.CreateMiniDump(_firstChanceDumpTempFilePath);
                        FirstChanceDumpCollected = true;
                        break;
                }
            }
            catch
            {
                // swallow any exception
            }
        };

        // Background task or thread
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => HandleUnhandled((Exception)e.ExceptionObject);

        // Task
        TaskScheduler.UnobservedTaskException +=
            (_, e) => Task.Factory.StartNew(() => HandleUnhandled(e.Exception));
    }

    public event EventHandler<EmergencyShutdownEventArgs>? EmergencyShutdown;

    protected virtual void OnEmergencyShutdown(EmergencyShutdownEventArgs e)
    {
        EmergencyShutdown?.Invoke(this, e);
    }

    public void HandleUnhandled(Exception exception)
    {
        bool startedAlready;
        // The check-and-set happens under the lock, so when several threads crash at once exactly
        // one sees false and runs the full shutdown path.
        lock (_handleUnhandledLock)
        {
            startedAlready = _handleUnhandledStartedAlready;
            _handleUnhandledStartedAlready = true;
        }

        if (startedAlready)
        {
            try
            {
                // Later exceptions are only logged; if logging throws, that failure is shown
                // instead, and this branch returns without exiting.
                Context.Logger.LogError(exception, "A yet another unhandled exception");
            }
            catch (Exception x)
            {
                MessageBox(x);
            }

            return;
        }

        _handleUnhandledStartedAlready = true;

        try
        {
            Context.Logger.LogCritical(exception, "An unhandled exception occured");

            // SaveCrashData runs before the event, so the report is on disk before listeners
            // react; if it throws, the event is skipped and the catch below runs.
            SaveCrashData(exception);

            // Notify (typically to perform graceful shutdown) and show the message box if the exception has not been handled by the listener
            _emergencyShutdownEventArgs.Exception = exception;
            // A listener that sets Handled suppresses the message box in finally, but the process
            // exits either way.
            OnEmergencyShutdown(_emergencyShutdownEventArgs);
        }
        catch (Exception x)
        {
            MessageBox(x);
        }
        finally
        {
            // Show the message box as for the last resort, even if saving crash data has thrown an exception
            if (!_emergencyShutdownEventArgs.Handled)
            {
                MessageBox(_emergencyShutdownEventArgs.Exception!);
            }

            // Terminate the process immediately
            Environment.Exit(0xBADC0DE);
        }
    }

    /// <summary>
    /// Builds the text from the whole InnerException chain, each message followed by its first
    /// stack-trace line as a hint, and passes it to a task-modal error box owned by the main
    /// window.
    /// </summary>
    private void MessageBox(Exception x)
    {
        var text = "The application has encountered a critical problem and needs to shut down.\n\n";

        while (x != null)
        {
            text += $"{x.Message}\n\n";

            // Small hint for debugging
            var hint = GetHint(x);
            if (hint != null)
            {
                text += $"{hint}\n\n";
            }

            x = x.InnerException!;
        }

        text += "Click OK to terminate the application.";

        NativeMethods.MessageBox(
            Process.GetCurrentProcess().MainWindowHandle,
            text,
            "Application Error",
            0x2010u); // MB_TASKMODAL | MB_ICONERROR
    }

    private static string? GetHint(Exception x)
    {
        var stackTrace = x.StackTrace;
        if (stackTrace == null)
        {
            return null;
        }

        // Only the first line of the trace is kept, the frame where the exception was thrown; a
        // single-line trace with no newline yields no hint.
        var index = stackTrace.IndexOf(Environment.NewLine, StringComparison.InvariantCulture);
        if (index == -1)
        {
            return null;
        }

        return stackTrace[..index].Trim();
    }

    /// <summary>
    /// Each collection step has its own try so one failure does not stop the others; a failure
    /// writing the report itself propagates to HandleUnhandled.
    /// </summary>
    private static void SaveCrashData(object exception)
    {
        // Collect dump
        string additionalInfo = "";
        var dumpFilePath = GetDumpFilePath(out var errorTextFilePath);

        try
        {
            PlatformMethods.CreateMiniDump(dumpFilePath);
        }
        catch (Exception x)
        {
            additionalInfo = "\n\nDump creation error:\n" + x;
        }

        // Collect first chance dump
        try
        {
            if (FirstChanceDumpCollected)
            {
                // Overwriting replaces a copy left by an earlier crash; when no first-chance dump
                // was taken, any stale copy is deleted so it is not mixed with this crash.
                File.Copy(_firstChanceDumpTempFilePath, _firstChanceDumpFilePath, true);
            }
            else
            {
                File.Delete(_firstChanceDumpFilePath);
            }
        }
        catch (Exception x)
        {
            additionalInfo += "\n\nFirst chance dump processing error:\n" + x;
        }

        // Check dispatcher
        try
        {
            var disableProcessingCount = GetDisableProcessingCount();
            if (disableProcessingCount != 0)
            {
                additionalInfo += $"\n\nWarning: disableProcessingCount == {disableProcessingCount}";
            }
        }
        catch (Exception x)
        {
            additionalInfo += "\n\nDispatcher check error:\n" + x;
        }

        // Write text report
        File.WriteAllText(errorTextFilePath, DateTime.Now + "\n\n" + exception + additionalInfo);
    }

    /// <summary>
    /// Creates the crash folder as a side effect and returns fixed names, so each crash overwrites
    /// the previous dump and report.
    /// </summary>
    public static string GetDumpFilePath(out string errorTextFilePath)
    {
        Directory.CreateDirectory(CrashDataPath);

        errorTextFilePath = Path.Combine(CrashDataPath, _productNameSimplified + "Error.txt");

        return Path.Combine(CrashDataPath, _productNameSimplified + "Dump.dmp");
    }

    private static int GetDisableProcessingCount()
    {
        // Reflection reaches WPF only if its type resolves; any null step ends the chain with -1,
        // which also triggers the warning in SaveCrashData, otherwise the dispatcher's private
        // _disableProcessingCount field is read.
        var applicationCurrent = Type.GetType("System.Windows.Application, PresentationFramework")?.GetProperty("Current", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
        var dispatcher = applicationCurrent?.GetType().GetProperty("Dispatcher")?.GetValue(applicationCurrent);
        return (int?)(dispatcher?.GetType().GetField("_disableProcessingCount", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dispatcher)) ?? -1;
    }
}
