/*
 * Serializable snapshot of a device configuration with a version number. The resolution and home
 * page are written as enum names rather than numbers, so reordering the enums keeps stored files
 * readable.
 */
using System.Text.Json.Serialization;
using LorbeLix.Instruments;

namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

public record DeviceConfigurationDto(
    int Version, EthernetLinkConfigurationDto? EthernetLink, 
    [property:JsonConverter(typeof(JsonStringEnumConverter<Resolution>))] Resolution Resolution, 
    [property:JsonConverter(typeof(JsonStringEnumConverter<HomePageKind>))] HomePageKind HomePageKind)
{
    /// <summary>
    /// Always writes version 1, and a null Ethernet link stays null.
    /// </summary>
    public static DeviceConfigurationDto FromObject(DeviceConfiguration configuration) => new(
        Version: 1,
        EthernetLink: configuration.EthernetLink == null
            ? null
            : EthernetLinkConfigurationDto.FromObject(configuration.EthernetLink),
        configuration.Resolution,
        configuration.HomePageKind);

    /// <summary>
    /// Version is not checked when converting back, and a null link stays null.
    /// </summary>
    public DeviceConfiguration ToObject() => new(EthernetLink?.ToObject(), Resolution, this.HomePageKind);
}
