/*
 * Failure result of a network probe: the address and error message.
 */
namespace LorbeLix.Instruments.Flavors;

public record FailedNetworkDeviceFlavor(string Address, string Error)
    : INetworkDeviceFlavorResult;
