/*
 * Immutable envelope for one sent event: every property is required and can only be set during
 * object initialization.
 */
using LorbeLix.Foundation.Telemetry;

namespace Telemetry;

public class TelemetryRecord
{
    public required string EventId { get; init; }
    public required TelemetrySession Session { get; init; }

    public required DateTime Timestamp { get; init; }
    public required TelemetryEvent Event { get; init; }
    public required string Type { get; init; }
}
