/*
 * Reads and writes complete channel objects in the same way as ChannelConverter, choosing the
 * concrete type from "Category". It returns the newly built channel instead of looking it up in a
 * channel list, so it needs no list.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;
using System.Collections.Generic;

namespace LorbeLix.Measurements.Base;

public class ChannelObjectConverter : JsonConverter<IChannel>
{
    private const string _channelSuffix = "Channel";
    private static readonly Dictionary<string, Type> _channelTypes = new();

    static ChannelObjectConverter()
    {
        var assembly = Assembly.GetExecutingAssembly();
        foreach (var type in assembly.GetTypes())
        {
            if (IsChannelType(type))
            {
                var category = GetChannelCategory(type);
                _channelTypes.Add(category, type);
            }
        }
    }

    public override IChannel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException();
        }

        // The copied reader finds "Category" while the original stays at the start of the object
        // for the full deserialization. An unknown category throws KeyNotFoundException.
        var readerCopy = reader;
        using var document = JsonDocument.ParseValue(ref readerCopy);
        var category = document.RootElement.GetProperty("Category").GetString();
        var channel = (IChannel)JsonSerializer.Deserialize(ref reader, _channelTypes[category], options: null);
        return channel;
    }

    public override void Write(Utf8JsonWriter writer, IChannel value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }

    public static string GetChannelCategory(Type type)
    {
        // The trailing "Channel" is cut off, so "TriggerChannel" gives "Trigger".
        return type.Name[..^_channelSuffix.Length];
    }

    private static bool IsChannelType(Type type)
    {
        return type.IsSealed && type.Name != _channelSuffix && type.Name.EndsWith(_channelSuffix);
    }
}
