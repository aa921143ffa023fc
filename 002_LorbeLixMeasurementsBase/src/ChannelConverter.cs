/*
 * Reads and writes complete channel objects, picking the concrete type from each object's
 * "Category" value. After reading, the result is replaced by the channel list's instance with the
 * same Id. The static constructor maps categories by scanning this assembly for sealed types whose
 * names end in "Channel".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public class ChannelConverter : JsonConverter<IChannel>
{
    private IChannelList _channelList;

    #region implementation

    private const string _channelSuffix = "Channel";
    private static readonly Dictionary<string, Type> _channelTypes = new();

    public ChannelConverter(IChannelList channelList)
    {
        _channelList = channelList;
    }

    static ChannelConverter()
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

        // Utf8JsonReader is a struct, so the copy can parse ahead to find "Category" without
        // moving the real reader. The real reader then deserializes the whole object.
        var readerCopy = reader;
        using var document = JsonDocument.ParseValue(ref readerCopy);
        var category = document.RootElement.GetProperty("Category").GetString();
        // An unknown category throws KeyNotFoundException. Null options keep this converter from
        // being applied again to the concrete type.
        var channel = (IChannel)JsonSerializer.Deserialize(ref reader, _channelTypes[category], options: null);
        // Resolve to canonical singleton
        return this._channelList.Get(channel.Id);
    }

    #endregion

    public override void Write(Utf8JsonWriter writer, IChannel value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }

    public static string GetChannelCategory(Type type)
    {
        // For example, "OpticalChannel" gives "Optical". Callers must pass a name ending in
        // "Channel".
        return type.Name[..^_channelSuffix.Length];
    }

    private static bool IsChannelType(Type type)
    {
        // A type named exactly "Channel" is excluded because it would give an empty category.
        return type.IsSealed && type.Name != _channelSuffix && type.Name.EndsWith(_channelSuffix);
    }
}
