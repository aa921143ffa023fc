namespace LorbeLix.Utilities;

/// <summary>
/// Indicates how a network device was added to the discovery cache.
/// </summary>
public enum DeviceDiscoverySource
{
    /// <summary>
    /// The device was added manually through <see cref="INetworkDiscovery.KnownDevices"/>.
    /// </summary>
    Manual,

    /// <summary>
    /// The device was discovered automatically through network scanning.
    /// </summary>
    Discovered,
}
