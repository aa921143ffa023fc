/*
 * Holds server settings as an immutable record whose defaults are server off, Control access, no
 * configuring, port 41101 and no channels; the channel list is serialized as Channels.
 */
using System.Text.Json.Serialization;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Device;

public record ServerConfigurationStorage
{
    public bool IsServerOn { get; init; } = false;
    public AccessMode AccessMode { get; init; } = AccessMode.Control;
    public bool CanConfigure { get; init; } = false;
    public uint Port { get; init; } = 41101;
    [JsonPropertyName("Channels")]
    public IReadOnlyCollection<ChannelRef> ChannelRefs { get; init; } = [];

    /// <summary>
    /// Returns a new record on every read.
    /// </summary>
    public static ServerConfigurationStorage Default => new();
}
