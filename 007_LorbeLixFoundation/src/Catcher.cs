/*
 * Turns an unhandled exception, from the app domain or from an unobserved task, into a critical
 * log entry, an EmergencyShutdown event, a native message box unless a subscriber set Handled, and
 * a process exit. Only the first exception takes that path; later ones are just logged while
 * shutdown runs.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Foundation;

internal class Catcher : ICatcher
{
	public event EventHandler<EmergencyShutdownEventArgs> EmergencyShutdown;

	protected virtual void OnEmergencyShutdown(EmergencyShutdownEventArgs e)
	{
		EmergencyShutdown?.Invoke(this, e);
	}

	public Catcher()
	{
		// With a debugger attached no handlers are hooked, so exceptions reach the debugger
		// instead.
		if (Debugger.IsAttached)
			return;
		AppDomain.CurrentDomain.UnhandledException += delegate(object _, UnhandledExceptionEventArgs e) { HandleUnhandled((Exception)e.ExceptionObject); };
		// Unobserved task exceptions are handled on a new task rather than inside the event
		// callback.
		TaskScheduler.UnobservedTaskException += delegate(object _, UnobservedTaskExceptionEventArgs e) { Task.Factory.StartNew(() => HandleUnhandled(e.Exception)); };
	}

	private int _handleUnhandledStartedAlready;
	private readonly EmergencyShutdownEventArgs _emergencyShutdownEventArgs = new EmergencyShutdownEventArgs();

	public void HandleUnhandled(Exception exception)
	{
		// A second call, for example an exception raised while shutting down, only logs; the first
		// call still owns the exit.
		if (Interlocked.Exchange(ref _handleUnhandledStartedAlready, 1) == 1)
		{
			try
			{
				Context.Logger.LogError(exception, "A yet another unhandled exception");
			}
			catch (Exception e)
			{
				MessageBox(e);
			}

			return;
		}

		try
		{
			Context.Logger.LogCritical(exception, "An unhandled exception occured");

			_emergencyShutdownEventArgs.Exception = exception;
			OnEmergencyShutdown(_emergencyShutdownEventArgs);
		}
		catch (Exception e)
		{
			MessageBox(e);
		}
		finally
		{
			// This runs even if logging or a subscriber threw, so the user always sees the
			// original exception unless it was handled, and the process always exits.
			if (!_emergencyShutdownEventArgs.Handled)
				MessageBox(_emergencyShutdownEventArgs.Exception);

			Environment.Exit(0x0BADC0DE);
		}
	}

	private void MessageBox(Exception x)
	{
		var output = "The application has encountered a critical problem and needs to shut down.\n\n";

		for (var e = x; e != null; e = e.InnerException)
		{
			output += e.Message + "\n\n";

			var hint = GetHint(e);
			if (hint != null)
				output += hint + "\n\n";
		}

		output += "Click OK to terminate the application.";

		NativeMethods.MessageBox(Process.GetCurrentProcess().MainWindowHandle, output, "Application Error", 0x00002010);
	}

	/// <summary>
	/// Returns the trimmed first stack trace line, naming the throwing frame, or null when there is
	/// no trace or it has a single line.
	/// </summary>
	private static string GetHint(Exception x)
	{
		var stackTrace = x.StackTrace;
		if (stackTrace == null)
			return null;
		var i = stackTrace.IndexOf(Environment.NewLine, StringComparison.InvariantCulture);
		if (i == -1)
			return null;
		return stackTrace.Substring(0, i).Trim();
	}
}
