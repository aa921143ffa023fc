/*
 * Stores a channel reference as one JSON string: the channel id, with a trailing "!" to mark the
 * falling edge.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

[JsonConverter(typeof(ChannelRefJsonConverter))]
public record struct ChannelRef(string ChannelId, bool IsFalling);

public class ChannelRefJsonConverter : JsonConverter<ChannelRef>
{
    public override ChannelRef Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string s = reader.GetString()!;
        // "id-p-03!" reads as id "id-p-03", falling; "id-p-03" reads as rising.
        return s.EndsWith('!') ? new(s.Remove(s.Length - 1), true) : new(s, false);
    }

    public override void Write(Utf8JsonWriter writer, ChannelRef value, JsonSerializerOptions options) =>
        writer.WriteStringValue($"{value.ChannelId}{(value.IsFalling ? "!" : "")}");
}
