/*
 * Wraps each telemetry event in a record with a sequential id and a UTC timestamp, serializes it
 * to JSON, and hands the text to an exporter. The exporter also receives a random session id that
 * stays fixed for the lifetime of this service.
 */
namespace LorbeLix.Foundation.Telemetry;

using System.Text.Json;
using System.Text.Json.Serialization;

public class TelemetryService : ITelemetryService
{
    private readonly ITelemetryExporter _exporterService;
    private readonly TimeProvider _timeProvider;
    private readonly ulong _sessionId = GenerateULong();
    private readonly JsonSerializerOptions _options;
    private uint _nextEventId = 0;

    public TelemetryService(ITelemetryExporter exporterService, TimeProvider timeProvider)
    {
        _exporterService = exporterService;
        _timeProvider = timeProvider;
        _options = new JsonSerializerOptions
        {
            Converters =
            {
                new TelemetryEventConverter(),
                new JsonStringEnumConverter()
            }
        };
    }

    public void SendEvent(TelemetryEvent evt)
    {
        var record = new TelemetryRecord
        {
            EventId = Interlocked.Increment(ref _nextEventId),
            Timestamp = _timeProvider.GetUtcNow().UtcDateTime,
            Event = evt,
            
        };
        _exporterService.SendRecord(_sessionId, JsonSerializer.Serialize(record, _options));
    }

    private static ulong GenerateULong()
    {
        var bytes = new byte[8];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return BitConverter.ToUInt64(bytes, 0);
    }

    private class TelemetryEventConverter : JsonConverter<TelemetryEvent>
    {
        public override TelemetryEvent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotSupportedException("Reading telemetry events is not supported.");
        }

        public override void Write(Utf8JsonWriter writer, TelemetryEvent value, JsonSerializerOptions options)
        {
            // Serializing by the runtime type writes the derived event's own properties; that
            // derived type is not TelemetryEvent itself, so this converter is not chosen again and
            // no recursion occurs.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
