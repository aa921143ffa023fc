/*
 * Holds a channel's display name and high-impedance flag as an immutable value; the parameterless
 * constructor makes DisplayName empty rather than null, and the fixed JSON names keep the stored
 * keys if a property is renamed.
 */
namespace LorbeLix.Utilities.ProfileManagement.Legacy;

public readonly record struct ChannelPreview
{
    public ChannelPreview()
    {
        DisplayName = string.Empty;
        IsImpedanceHigh = false;
    }

    [System.Text.Json.Serialization.JsonPropertyName("DisplayName")]
    public string DisplayName
    {
        get;
        init;
    }
    [System.Text.Json.Serialization.JsonPropertyName("IsImpedanceHigh")]
    public bool IsImpedanceHigh
    {
        get;
        init;
    }
}
