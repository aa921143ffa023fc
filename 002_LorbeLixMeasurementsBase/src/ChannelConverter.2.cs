/*
 * Reads and writes channels as JSON objects whose concrete type is picked by a "Category"
 * property. The static constructor scans the executing assembly for sealed types whose names end
 * in "Channel" and maps each category to its type. Read looks ahead at the category on a copy of
 * the reader, builds that type from the real reader, then returns the instance the channel list
 * already holds under the parsed id. Write emits the object using its runtime type.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public class ChannelConverter : JsonConverter<IChannel>
{
    private readonly IChannelList _channelList;
    private const string _channelSuffix = "Channel";

    private static readonly Dictionary<string, Type> _channelTypes;

    public ChannelConverter(IChannelList channelList) => _channelList = channelList;

    static ChannelConverter()
    {
        _channelTypes = [];

        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        {
            if (IsChannelType(type))
            {
                var category = GetChannelCategory(type);
                // Add throws on a repeated category, so two matching types with the same name
                // would fail type initialization.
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

        // The reader is a struct, so parsing the copy reads the whole object without moving the
        // original, which must still start at the object for the typed read below.
        var readerCopy = reader;
        using var document = JsonDocument.ParseValue(ref readerCopy);
        var category = document.RootElement.GetProperty(nameof(Configuration.Category)).GetString();

        // An unknown category throws KeyNotFoundException; the built object is only used for its
        // Id.
        var channel = (IChannel)JsonSerializer.Deserialize(ref reader, _channelTypes[category])!;
        return _channelList.Get(channel.Id);
    }

    public override void Write(Utf8JsonWriter writer, IChannel value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, value.GetType(), options);

    /// <summary>
    /// Strips the suffix by length, e.g. "VoltageChannel" becomes "Voltage".
    /// </summary>
    public static string GetChannelCategory(Type type)
        => type.Name[..^_channelSuffix.Length];

    /// <summary>
    /// A type named exactly "Channel" is excluded, as it would yield an empty category.
    /// </summary>
    private static bool IsChannelType(Type type)=>
        type.IsSealed && type.Name != _channelSuffix && type.Name.EndsWith(_channelSuffix);
}
