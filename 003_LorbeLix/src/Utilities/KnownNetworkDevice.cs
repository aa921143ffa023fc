using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Utilities;

/// <summary>
/// A network device that is manually saved by the user
/// </summary>
/// <param name="Location">The location of where the known device should be alive</param>
/// <param name="Flavor">The device type of the network device</param>
public record KnownNetworkDevice(string Location, INetworkDeviceFlavor Flavor);
