/*
 * Addresses and MTU that LocalDeviceFlavor.OpenDevice uses to enable UDP streaming.
 */
namespace LorbeLix.Instruments.Flavors
{
    public record EthernetLinkInfo(string TaggerIpAddress, string PcIpAddress, string PcMacAddress, int Mtu);
}
