/*
 * Accepts either a bare id string or an object carrying an Id, and resolves it against the channel
 * list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Reads a channel reference by its id and writes only the channel's id
/// </summary>
public class ChannelRefConverter(IChannelList channelList, bool allowPlaceholderChannels = false) : JsonConverter<IChannelSource>
{
    /// <summary>
    /// Lets a full channel object be read just for its Id, ignoring the other properties.
    /// </summary>
    private class FauxChannel { public required string Id { get; set; } }

    public override IChannelSource? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Write emits the plain string form, so values written here are read back through the
        // string branch.
        string id = reader.TokenType == JsonTokenType.String
            ? reader.GetString()!
            : JsonSerializer.Deserialize<FauxChannel>(ref reader)!.Id;

        // An unknown id becomes a PlaceholderChannel only when placeholders were enabled;
        // otherwise it throws ChannelNotFoundException.
        if (!channelList.Contains(id))
        {
            if (allowPlaceholderChannels)
            {
                return new PlaceholderChannel(id);
            }
            else
            {
                throw new ChannelNotFoundException(id);
            }
        }

        return channelList.Get(id);
    }

    public override void Write(Utf8JsonWriter writer, IChannelSource value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.Id);
}
