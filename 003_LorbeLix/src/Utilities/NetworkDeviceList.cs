/*
 * Describes a device found on the network, with a fixed address, port and discovery source. Its
 * location and flavor arrive as observable streams, and a separate record pairs a known location
 * with its flavor.
 */
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Utilities;

public interface INetworkDevice
{
    string Address { get; }
    int Port { get; }
    DeviceDiscoverySource DiscoverySource { get; }
    IObservable<string> Location { get; }
    IObservable<INetworkDeviceFlavorResult> Flavor { get; }

    public string AddressAndPort => $"{Address}:{Port}";
}

public record KnownNetworkDevice(string Location, INetworkDeviceFlavor Flavor);
