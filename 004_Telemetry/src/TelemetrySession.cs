/*
 * Holds the identifiers attached to every record, each starting as a new random GUID string.
 */
namespace Telemetry;

public class TelemetrySession
{
    /// <summary>
    /// SessionId cannot be reassigned outside this class, unlike the other two identifiers.
    /// </summary>
    public string SessionId { get; private set; } = Guid.NewGuid().ToString();
    public string UserId { get; set; } = Guid.NewGuid().ToString();
    public string BackendSessionId { get; set; } = Guid.NewGuid().ToString();
}
