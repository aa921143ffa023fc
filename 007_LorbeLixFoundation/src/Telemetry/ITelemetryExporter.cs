/*
 * Sends one raw JSON telemetry record tagged with a session id.
 */
namespace LorbeLix.Foundation.Telemetry;

public interface ITelemetryExporter
{
    void SendRecord(ulong sessionId, string jsonRawData);
}
