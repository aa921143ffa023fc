/*
 * Wraps each raw telemetry event in a record with a fresh identifier, a UTC timestamp, a type
 * label and one session object shared by every record, then hands it to the exporter.
 */
using LorbeLix.Foundation.Telemetry;

namespace Telemetry.Services;

public class TelemetryService : ITelemetryService
{
    private readonly ITelemetryExporterService _exporterService;
    private readonly TelemetrySession _telemetrySession;

    public TelemetryService(ITelemetryExporterService exporterService)
    {
        _exporterService = exporterService;
        // One session per service instance, so all records sent through it share the same session
        // identifiers.
        _telemetrySession = new TelemetrySession();
    }

    public void SendEvent(TelemetryEvent evt)
    {
        // The returned task is not awaited, so SendEvent returns before the exporter finishes.
        _exporterService.SendEventAsync(
            new TelemetryRecord
            {
                EventId = Guid.NewGuid().ToString(),
                Timestamp = DateTime.UtcNow,
                Event = evt,
                Session = _telemetrySession,
                Type = evt.GetType().Name.Replace("TelemetryEvent", ""),
            }
        );
    }
}
