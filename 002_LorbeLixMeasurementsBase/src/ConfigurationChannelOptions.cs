namespace LorbeLix.Measurements.Base;

/// <summary>
/// Defines limitations and helper properties for channel in a <see cref="ConfigurationBase" />.
/// </summary>
public record ConfigurationChannelOptions
{
    /// <summary>
    /// Whether new channel lists are allowed to be added.
    /// </summary>
    public bool CanAddChannelGroups { get; init; } = false;

    /// <summary>
    /// Whether new channel are allowed to be added.
    /// </summary>
    public bool CanAddChannels { get; init; } = false;

    /// <summary>
    /// A template to create channel labels. The final label will be created using
    /// C#-style formatting (<c>string.Format()</c>).
    /// The format template is split by ';' and 0-based index of the line is provided as the first parameter.
    /// </summary>
    public string ChannelLabelTemplate { get; init; } = "{0}: Channel";

    /// <summary>
    /// Show only physical channels in all measurements.
    /// </summary>
    public bool OnlyPhysicalChannels { get; init; } = false;

    /// <summary>
    /// Defines the minimum number of channels that the states require,
    /// so that a valid configuration is produced.
    /// </summary>
    public int MinChannelCount { get; init; } = 1;

    /// <summary>
    /// Whether the peak at time zero can be hidden.
    /// </summary>
    public bool CanHidePeakAtT0 { get; init; } = false;
}
