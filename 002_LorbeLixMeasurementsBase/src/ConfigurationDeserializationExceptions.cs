/*
 * Exception types raised while loading configurations. Each one pairs a fixed user-facing message
 * with the channel id, measurement name or category that failed, so a caller can report which item
 * could not be restored.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public class ChannelDeserializationException : FriendlyException
{
    public string? ChannelId { get; }
    /// <summary>
    /// The internal setter allows the measurement name to be filled in after construction, since
    /// the constructors take only the channel id.
    /// </summary>
    public string? MeasurementName { get; internal set; }

    public ChannelDeserializationException(string? channelId, string message) : base(message)
    {
        ChannelId = channelId;
    }

    public ChannelDeserializationException(string? channelId) : this(channelId, "Cannot deserialize channel.")
    {
    }
}

/// <summary>
/// Inherits from ChannelDeserializationException, so a handler for that type also catches a missing
/// channel.
/// </summary>
public class ChannelNotFoundException : ChannelDeserializationException
{
    public ChannelNotFoundException(string? channelId) : base(channelId, "Channel not found.")
    {
    }
}

/// <summary>
/// Carries both the unresolved category string and the measurement it belonged to.
/// </summary>
public class MeasurementCategoryNotFoundException : FriendlyException
{
    public string MeasurementCategory { get; }
    public string MeasurementName { get; }

    public MeasurementCategoryNotFoundException(string measurementCategory, string measurementName) : base("Measurement categoty not found.")
    {
        MeasurementCategory = measurementCategory;
        MeasurementName = measurementName;
    }
}

public class ObsoleteMeasurementCategoryException : FriendlyException
{
    public string MeasurementName { get; }

    public ObsoleteMeasurementCategoryException(string measurementName) : base("Measurement category is obsolete.")
    {
        MeasurementName = measurementName;
    }
}
