/*
 * Contract for handling unhandled exceptions and for announcing an emergency shutdown through an
 * event.
 */
using System;

namespace LorbeLix.Foundation;

public interface ICatcher
{
    event EventHandler<EmergencyShutdownEventArgs> EmergencyShutdown;

    public void HandleUnhandled(Exception exception);
}
