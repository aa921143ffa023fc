namespace LorbeLix.Utilities;

/// <summary>
///     Immutable snapshot of information about a network adapter.
/// </summary>
/// <param name="Name">The adapter's human-readable name.</param>
/// <param name="IpAddress">The current IPv4 address.</param>
/// <param name="MacAddress">The adapter's physical (MAC) address.</param>
/// <param name="SubnetMask">The subnet mask of the adapter's IPv4 address.</param>
/// <param name="Mtu">The maximum transmission unit in bytes.</param>
/// <param name="SpeedGbs">Link speed in gigabits per second.</param>
/// <param name="IsConnected">Whether the adapter is currently connected.</param>
/// <param name="ConnectionName">The user-visible connection name.</param>
public record NetworkInterfaceInfo(
    string Name,
    string IpAddress,
    string MacAddress,
    string SubnetMask,
    int Mtu,
    double SpeedGbs,
    bool IsConnected,
    string ConnectionName) {
}
