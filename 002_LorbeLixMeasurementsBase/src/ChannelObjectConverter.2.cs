/*
 * Uses the same suffix-based type discovery and category look-ahead as ChannelConverter. Unlike
 * that converter, Read returns the freshly deserialized channel itself rather than an instance
 * looked up in a channel list, so this converter needs no list. Write serializes with the runtime
 * type.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public class ChannelObjectConverter : JsonConverter<IChannel>
{
    private const string _channelSuffix = "Channel";

    private static readonly Dictionary<string, Type> _channelTypes;

    static ChannelObjectConverter()
    {
        _channelTypes = [];

        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        {
            if (IsChannelType(type))
            {
                var category = GetChannelCategory(type);
                _channelTypes.Add(category, type);
            }
        }
    }

    public override IChannel? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException();

        // Copying the struct reader lets the look-ahead consume the object while the original
        // stays at its start.
        var readerCopy = reader;
        using var document = JsonDocument.ParseValue(ref readerCopy);
        var category = document.RootElement.GetProperty(nameof(Configuration.Category)).GetString();

        // A category with no matching sealed type throws KeyNotFoundException from the dictionary
        // indexer.
        return (IChannel)JsonSerializer.Deserialize(ref reader, _channelTypes[category])!;
    }

    public override void Write(Utf8JsonWriter writer, IChannel value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, value.GetType(), options);

    public static string GetChannelCategory(Type type)
        => type.Name[..^_channelSuffix.Length];

    private static bool IsChannelType(Type type)=>
        type.IsSealed && type.Name != _channelSuffix && type.Name.EndsWith(_channelSuffix);
}
