/*
 * Describes the licence JSON produced by the device library. Property names containing spaces map
 * onto these fields, and Model and Edition are read from their enum names. The data rate goes
 * through DataRateConverter, and a missing required property makes deserialisation throw
 * JsonException.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Instruments;

using System.Text.Json.Serialization;

using Loggers = Foundation.Context;


internal class DeviceLicenseDto
{
    /// <summary>
    /// The system epoch refer to the January 1, 2020, 00:00:00 UTC,
    /// </summary>
    public static readonly DateTimeOffset ReferenceTime = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
    
    [JsonPropertyName("serial")]
    public required string Serial { get; init; }
    
    [JsonPropertyName("model"), JsonConverter(typeof(JsonStringEnumConverter<Model>))] 
    public required Model Model { get; init; }

    [JsonPropertyName("edition"), JsonConverter(typeof(JsonStringEnumConverter<Edition>))]
    public required Edition Edition { get; init; }

    [JsonPropertyName("channels")]
    public required int[] Channels { get; init; }

    /// <summary>
    /// Seconds since ReferenceTime; Timestamp below holds the same instant as text and
    /// DeviceLicense checks the two against each other.
    /// </summary>
    [JsonPropertyName("timestamp seconds")]
    public ulong? TimestampSeconds { get; init; }

    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; init; }

    [JsonPropertyName("expires seconds")]
    public ulong? ExpiresSeconds { get; init; }

    [JsonPropertyName("fpga id")]
    public ulong? FpgaId { get; init; }

    /// <summary>
    /// A JSON null leaves Rate null, which TimeTaggerXLicense treats as Standard.
    /// </summary>
    [JsonPropertyName("rate"), JsonConverter(typeof(DataRateConverter))]
    public DataRate? Rate { get; init; }

    [JsonPropertyName("feed forward")]
    public bool? FeedForward { get; init; }
}


internal sealed class DataRateConverter : JsonConverter<DataRate>
{
    public override DataRate Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // The strings "base", "standard" and "high" map to their values, and any other string
        // throws JsonException; any non-string token, such as a number, yields Custom.
        if (reader.TokenType == System.Text.Json.JsonTokenType.String)
        {
            var str = reader.GetString();
            return str switch
            {
                "base" => DataRate.Base,
                "standard" => DataRate.Standard,
                "high" => DataRate.High,
                _ => throw new System.Text.Json.JsonException($"Unknown data rate '{str}'.")
            };
        }

        return DataRate.Custom;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DataRate value, System.Text.Json.JsonSerializerOptions options)
    {
        throw new NotSupportedException("The license DTO is never serialized.");
    }
}
