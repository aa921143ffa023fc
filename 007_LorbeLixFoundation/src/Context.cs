/*
 * A static hub set up on first use. It derives the per-user data and log paths, configures the
 * global Serilog logger and a Microsoft.Extensions.Logging factory over it, then creates the log
 * listener, home caller and catcher that other code reaches through its static fields. Under the
 * test host everything is swapped for null implementations and no log file is written. Dispose
 * releases the factory, the listener, the Serilog logger and the token source, in that order.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using Microsoft.Extensions.Logging;
using MELog = Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using Serilog.Formatting;

namespace LorbeLix.Foundation;

public sealed class Context
{
	private static readonly MELog.ILoggerFactory? _loggerFactory;
	public static readonly string ApplicationDataDirectory;
	public static readonly string LogDirectory;
	private const string _logFileName = "Log.log";
	private static readonly string _logPath;
	private const string _logOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {LoggingProcessId:000000} <{ThreadId:00000}> {Message} {NewLine}{Exception}";

	public static readonly ILogListener LogListener;
	public static readonly IHomeCaller HomeCaller;
	public static readonly ICatcher Catcher;

	public static readonly CancellationTokenSource CancelOnExitCancellationTokenSource;
	public static readonly ConcurrentDictionary<Task, Action> TasksToWaitOnExit;

	public static MELog.ILogger<Context> Logger { get; internal set; }
	public static bool InHouse { get; set; }

	static Context()
	{
		// The path is the application data folder, then the company and product names from
		// ProductInfo, then Logs and Log.log.
		ApplicationDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductInfo.Instance.CompanyName, ProductInfo.Instance.ProductName);
		LogDirectory = Path.Combine(ApplicationDataDirectory, "Logs");
		_logPath = Path.Combine(LogDirectory, _logFileName);
		CancelOnExitCancellationTokenSource = new CancellationTokenSource();
		TasksToWaitOnExit = new ConcurrentDictionary<Task, Action>();

		var entryAssemblyName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
		// String.Compare accepts a null entry assembly name; a match leaves _loggerFactory null,
		// which is why Dispose uses a null-conditional call.
		if (String.Compare("testhost", entryAssemblyName, StringComparison.InvariantCultureIgnoreCase) is 0)
		{
			Logger = Microsoft.Extensions.Logging.Abstractions.NullLogger<Context>.Instance;
			LogListener = Foundation.NullLogListener.Instance;
			HomeCaller = Foundation.NullHomeCaller.Instance;
			Catcher = Foundation.NullCatcher.Instance;
			return;
		}

		var loggerConfiguration = CreateRedactingLoggerConfiguration();
		// Files roll daily and also at 5,242,880 bytes, and at most four are kept; shared lets
		// several processes append to the same file.
		Log.Logger = loggerConfiguration.loggerConfiguration.WriteTo.File(loggerConfiguration.textFormatter, _logPath, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, fileSizeLimitBytes: 5242880, retainedFileCountLimit: 4, shared: true).CreateLogger();
		// Passing false means the factory does not dispose the Serilog logger; Log.CloseAndFlush
		// in Dispose closes it instead.
		_loggerFactory = MELog.LoggerFactory.Create(builder => builder.AddSerilog(Log.Logger, false).AddEventSourceLogger());
		Logger = _loggerFactory.CreateLogger<Context>();
		LogListener = new LogListener();
		HomeCaller = new HomeCaller();
		// Created after Logger is assigned, because its handlers log through Context.Logger.
		Catcher = new Catcher();
	}

	/// <summary>
	/// Returns the configuration without a sink, together with the formatter the caller attaches to
	/// the sink; the enricher and the formatter share one UserDataRedactor.
	/// </summary>
	internal static (LoggerConfiguration loggerConfiguration, ITextFormatter textFormatter) CreateRedactingLoggerConfiguration()
	{
		var dataRedactor = new UserDataRedactor();
		ITextFormatter textFormatter = new ScrubbingTextFormatter(_logOutputTemplate, dataRedactor);
		return (new LoggerConfiguration()
				.MinimumLevel.Verbose()
				.Enrich.FromLogContext()
				.Enrich.WithProperty("LoggingProcessId", Environment.ProcessId)
				.Enrich.WithThreadId()
				.Enrich.With(new UserDataRedactingEnricher(dataRedactor)),
			textFormatter);
	}

	public static void Dispose()
	{
		_loggerFactory?.Dispose();
		LogListener.Dispose();
		Log.CloseAndFlush();
		CancelOnExitCancellationTokenSource.Dispose();
	}
}
