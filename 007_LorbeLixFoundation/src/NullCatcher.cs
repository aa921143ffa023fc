/*
 * A no-op ICatcher: subscriptions are dropped and exceptions ignored; Context uses it under the
 * test host.
 */
namespace LorbeLix.Foundation;

internal class NullCatcher : ICatcher
{
	public static readonly NullCatcher Instance = new NullCatcher();

	public event EventHandler<EmergencyShutdownEventArgs> EmergencyShutdown
	{
		add { }
		remove { }
	}

	public void HandleUnhandled(Exception exception)
	{
	}
}
