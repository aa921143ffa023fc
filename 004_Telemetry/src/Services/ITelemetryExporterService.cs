/*
 * Declares the contract for handing one finished telemetry record to an exporter asynchronously.
 */
namespace Telemetry.Services;

public interface ITelemetryExporterService
{
    Task SendEventAsync(TelemetryRecord record);
}
