/*
 * Addresses and MTU used to enable a device's UDP stream interface.
 */
namespace LorbeLix.Instruments.Flavors;

public record EthernetLinkInfo(string TaggerIpAddress, string PcIpAddress, string PcMacAddress, int Mtu);
