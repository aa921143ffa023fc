namespace LorbeLix.Measurements.Base;

/// <summary>
/// Tells that a channel with a specific ID could not be found.
/// </summary>
public class ChannelNotFoundException : ChannelDeserializationException
{
    /// <summary>
    /// Creates a new instance of <see cref="ChannelNotFoundException" />
    /// </summary>
    /// <param name="channelId">The ID of the channel that could not be found.</param>
    public ChannelNotFoundException(string channelId) : base(channelId, "Channel not found.")
    {
    }
}
