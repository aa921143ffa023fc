/*
 * Carries an Ethernet link's interface name and custom tagger IP address as plain strings, and
 * converts to and from EthernetLinkConfiguration field for field.
 */
namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

public record EthernetLinkConfigurationDto(string Interface, string CustomTaggerIpAddress)
{
    public static EthernetLinkConfigurationDto FromObject(EthernetLinkConfiguration configuration)
    {
        return new EthernetLinkConfigurationDto(configuration.Interface, configuration.CustomTaggerIpAddress);
    }

    public EthernetLinkConfiguration ToObject()
    {
        return new EthernetLinkConfiguration(Interface, CustomTaggerIpAddress);
    }
}
