/*
 * Do-nothing ICatcher used under the test host: subscriptions are discarded and unhandled
 * exceptions are ignored.
 */
using System;

namespace LorbeLix.Foundation;

internal class NullCatcher : ICatcher
{
    public static readonly NullCatcher Instance = new();

    public event EventHandler<EmergencyShutdownEventArgs>? EmergencyShutdown
    {
        add { }
        remove { }
    }

    public void HandleUnhandled(Exception exception)
    {
        // Just do nothing.
    }

    public NullCatcher()
    {
    }
}
