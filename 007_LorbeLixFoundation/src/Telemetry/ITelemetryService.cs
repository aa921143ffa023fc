/*
 * A single entry point through which callers submit a TelemetryEvent.
 */
namespace LorbeLix.Foundation.Telemetry;

public interface ITelemetryService
{
    void SendEvent(TelemetryEvent evt);
}
