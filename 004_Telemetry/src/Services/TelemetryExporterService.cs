/*
 * Satisfies the exporter contract by returning an already-completed task without sending, storing
 * or inspecting the record.
 */
namespace Telemetry.Services;

public class TelemetryExporterService : ITelemetryExporterService
{
    public Task SendEventAsync(TelemetryRecord record)
    {
        return Task.CompletedTask;
    }
}
