/*
 * Reads a channel reference given either as an id string or as an object with an Id, and returns
 * the channel list's entry for it. Writing emits only the id string, so saved files always use the
 * string form.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public class ChannelRefConverter(IChannelList channelList, bool allowPlaceholderChannels = false)
    : JsonConverter<IChannelSource>
{
    private readonly IChannelList _channelList = channelList;
    private readonly bool _allowPlaceholderChannels = allowPlaceholderChannels;

    public override IChannelSource Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var id = reader.TokenType == JsonTokenType.String
            ? reader.GetString()
            : JsonSerializer.Deserialize<FauxChannel>(ref reader, options: null).Id;

        // Return the real channel or placeholder one for now
        if (!_channelList.Contains(id))
        {
            // When placeholders are allowed, the PlaceholderChannel keeps the id. Otherwise the
            // ChannelNotFoundException reaches the serializer, which adds the configuration name
            // to it.
            if (_allowPlaceholderChannels)
            {
                return new PlaceholderChannel(id);
            }

            throw new ChannelNotFoundException(id);
        }

        var realChannel = _channelList.Get(id);
        return realChannel;
    }

    public override void Write(Utf8JsonWriter writer, IChannelSource value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Id);
    }

    private class FauxChannel
    {
        public string Id { get; set; }
    }
}
