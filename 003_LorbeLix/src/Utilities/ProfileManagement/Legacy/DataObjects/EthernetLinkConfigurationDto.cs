/*
 * Mirrors an EthernetLinkConfiguration as a record and converts in both directions, copying the
 * interface and the custom tagger IP address unchanged each way.
 */
namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

public record EthernetLinkConfigurationDto(string Interface, string CustomTaggerIpAddress)
{
    public static EthernetLinkConfigurationDto FromObject(EthernetLinkConfiguration configuration)
    {
        return new EthernetLinkConfigurationDto(
            configuration.Interface,
            configuration.CustomTaggerIpAddress
        );
    }

    public EthernetLinkConfiguration ToObject()
    {
        return new EthernetLinkConfiguration(
            Interface,
            CustomTaggerIpAddress
        );
    }
}
