using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Utilities;

/// <summary>
/// A device that we know is a firefly 'somewhere' in the network
/// </summary>
public interface INetworkDevice
{
    /// <summary>
    /// The address part of the address:port
    /// </summary>
    string Address { get; }

    /// <summary>
    /// The port part of the address:port
    /// </summary>
    int Port { get; }

    /// <summary>
    /// The address and the port, formatted as address:port
    /// </summary>
    string AddressAndPort => $"{Address}:{Port}";

    /// <summary>
    /// How the device was found; the interface gives no default for it, unlike AddressAndPort.
    /// </summary>
    DeviceDiscoverySource DiscoverySource { get; }

    /// <summary>
    /// Get the address of where a measurement list should be read
    /// </summary>
    IObservable<string> Location { get; }

    /// <summary>
    /// The network device flavor of this device.
    /// </summary>
    IObservable<INetworkDeviceFlavorResult> Flavor { get; }
}
