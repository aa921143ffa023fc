/*
 * Per-device settings: an optional Ethernet link and a resolution; Default leaves the link null.
 */
namespace LorbeLix.Utilities.ProfileManagement;

public record DeviceConfiguration(EthernetLinkConfiguration? EthernetLink, Instruments.Resolution Resolution)
{
    public static DeviceConfiguration Default => new(null, default(Instruments.Resolution));
}
