/*
 * Event data naming the serial of a reconnected device; only this assembly sets it.
 */
namespace LorbeLix.Instruments;

public class DeviceReconnectedEventArgs : EventArgs
{
    public string? SerialNumber
    {
        get;
        internal set;
    }
}
