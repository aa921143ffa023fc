using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Tells what went wrong with deserialization of a configuration.
/// </summary>
public class ChannelDeserializationException : FriendlyException
{
    /// <summary>
    /// Provides the ID of the channel where the error occurred.
    /// </summary>
    public string ChannelId { get; }

    /// <summary>
    /// Provides the name of the measurement where the exception happened.
    /// </summary>
    public string? MeasurementName { get; internal set; }

    /// <summary>
    /// Creates a new <see cref="ChannelDeserializationException" />.
    /// </summary>
    /// <param name="channelId">The ID of the channel where the error occurred.</param>
    public ChannelDeserializationException(string channelId, string message) : base(message)
        => ChannelId = channelId;

    /// <summary>
    /// Creates a new <see cref="ChannelDeserializationException" />.
    /// </summary>
    /// <param name="channelId">The ID of the channel where the error occurred.</param>
    public ChannelDeserializationException(string channelId) : this(channelId, "Cannot deserialize channel.")
    {
    }
}
