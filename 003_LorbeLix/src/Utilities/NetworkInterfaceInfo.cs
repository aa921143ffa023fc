using System.Net.NetworkInformation;
using LorbeLix.Foundation;

namespace LorbeLix.Utilities;

/// <summary>
/// Basic information about a network interface on the host system.
/// </summary>
public record NetworkInterfaceInfo(
    string Name,
    string IpAddress,
    string MacAddress,
    string SubnetMask,
    int Mtu,
    double SpeedGbs,
    bool IsConnected,
    string ConnectionName);
