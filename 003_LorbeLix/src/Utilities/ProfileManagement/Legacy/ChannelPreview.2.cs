/*
 * Holds one channel entry read from the Channels.cfg JSON: its display name and whether its input
 * impedance is high.
 */
using System.Text.Json.Serialization;

namespace LorbeLix.Utilities.ProfileManagement.Legacy;

public readonly record struct ChannelPreview
{
    public ChannelPreview()
    {
    }

    [JsonPropertyName("DisplayName")]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("IsImpedanceHigh")]
    public bool IsImpedanceHigh { get; init; }
}
