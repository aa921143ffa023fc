using System;

namespace LorbeLix.Instruments;

/// <summary>
/// Represents device reconnection event arguments
/// </summary>
public class DeviceReconnectedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the serial number of the reconnected device.
    /// </summary>
    public string? SerialNumber { get; internal set; }
}
