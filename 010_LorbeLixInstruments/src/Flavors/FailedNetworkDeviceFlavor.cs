/*
 * Records a network address whose device lookup failed, with its error text.
 */
namespace LorbeLix.Instruments.Flavors;
public record FailedNetworkDeviceFlavor(string Address, string Error) : INetworkDeviceFlavorResult;
