/*
 * Creates the process-wide logger, log listener, home caller and catcher once in the static
 * constructor and exposes them as static members. When the entry assembly is the test host, it
 * installs null implementations and skips file logging. Otherwise it configures Serilog and builds
 * the logging factory. Dispose releases these resources in a fixed order.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using LorbeLix.Foundation;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace LorbeLix.Foundation;

/// <summary>
/// The <see cref="Context"/> class provides static services, such as logging, for general access throughout the program.
/// It is possible but not advisable to replace these functionalities with custom implementations.
/// </summary>
public sealed class Context
{
    #region Logging
    private static readonly ILoggerFactory? _loggerFactory;

    public static readonly string LogDirectory =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ProductInfo.Instance.CompanyName,
            ProductInfo.Instance.ProductName,
            "Logs");

    private const string _logFileName = "Log.log";
    private static readonly string _logPath = Path.Combine(LogDirectory, _logFileName);

    /// <summary>
    /// The setter is internal, so code in this assembly can swap the logger after startup.
    /// </summary>
    public static ILogger<Context> Logger { get; internal set; }

    public static readonly ILogListener LogListener;
    #endregion

    #region Home Caller
    public static readonly IHomeCaller HomeCaller;
    #endregion

    #region Catcher
    /// <summary>
    /// Handles fatal (unhandled) exceptions.
    /// </summary>
    public static readonly ICatcher Catcher;
    #endregion

    #region On Exit Task Waiter
    public static readonly CancellationTokenSource CancelOnExitCancellationTokenSource = new();
    public static readonly ConcurrentDictionary<Task, Action?> TasksToWaitOnExit = new();
    #endregion

    #region Miscellaneous
    public static bool InHouse { get; set; }

    static Context()
    {
        // A null entry assembly name simply fails this comparison and leads to the full setup.
        if (string.Compare("testhost", Assembly.GetEntryAssembly()?.GetName().Name, StringComparison.InvariantCultureIgnoreCase) == 0)
        {
            Logger = NullLogger<Context>.Instance;
            LogListener = NullLogListener.Instance;
            HomeCaller = NullHomeCaller.Instance;
            Catcher = NullCatcher.Instance;
            return;
        }

        // Logs every level to Log.log, starting a new file daily or when a file reaches 5 MiB, and
        // keeps at most four files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(
                path: _logPath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] <{ThreadId:00000}> {Message} {NewLine}{Exception}",
                fileSizeLimitBytes: 5242880,
                shared: false,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 4)
            .Enrich.WithThreadId()
            .Enrich.FromLogContext()
            .CreateLogger();

        _loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.AddSerilog(Log.Logger);
            builder.AddEventSourceLogger();
        });

        // Logger is assigned before new Catcher() runs, whose handlers log through Context.Logger.
        Logger = _loggerFactory.CreateLogger<Context>();
        LogListener = new LogListener();
        HomeCaller = new HomeCaller();
        Catcher = new Catcher();
    }

    /// <summary>
    /// Serilog is flushed and closed after the factory and listener that write to it; in the
    /// test-host case _loggerFactory is null, hence the null-conditional call.
    /// </summary>
    public static void Dispose()
    {
        _loggerFactory?.Dispose();
        LogListener.Dispose();
        Log.CloseAndFlush();
        CancelOnExitCancellationTokenSource.Dispose();
    }
    #endregion
}
