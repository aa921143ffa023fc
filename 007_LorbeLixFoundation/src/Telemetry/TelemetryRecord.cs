/*
 * Defines the envelope that each telemetry event is sent in.
 */
namespace LorbeLix.Foundation.Telemetry;

using System.Text.Json;

public abstract record TelemetryEvent(int EventVersion);

public record TelemetryRecord
{
    public required uint EventId { get; init; }
    public required DateTime Timestamp { get; init; }
    public required TelemetryEvent Event { get; init; }
    /// <summary>
    /// Computed from the runtime class name, so "StartupTelemetryEvent" yields "Startup".
    /// </summary>
    public string EventType => Event.GetType().Name.Replace("TelemetryEvent", "");
}
