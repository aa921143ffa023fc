/*
 * Mirrors DeviceConfiguration for JSON storage and writes Resolution as its enum name instead of a
 * number. FromObject stamps Version 1 and converts an Ethernet link, if there is one, through its
 * own DTO. ToObject rebuilds the configuration and keeps a null link null.
 */
using System.Text.Json.Serialization;
using LorbeLix.Instruments;

namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

public record DeviceConfigurationDto(int Version, EthernetLinkConfigurationDto? EthernetLink, [property: JsonConverter(typeof(JsonStringEnumConverter<Resolution>))] Resolution Resolution)
{
    public static DeviceConfigurationDto FromObject(DeviceConfiguration configuration)
    {
        return new DeviceConfigurationDto(
            Version: 1,
            EthernetLink: configuration.EthernetLink is null ? null : EthernetLinkConfigurationDto.FromObject(configuration.EthernetLink),
            Resolution: configuration.Resolution
        );
    }

    public DeviceConfiguration ToObject()
    {
        return new DeviceConfiguration(EthernetLink?.ToObject(), Resolution);
    }
}
