using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;

namespace LorbeLix.Measurements.Base;

/// <summary>Dedicated telemetry event emitted by <c>MeasurementFactory.RequireMeasurement</c>
/// when a measurement is materialized. <c>CreatedBy</c> declares which of the three
/// creation surfaces caused the add (see <see cref="ExecutionContext{TContext}"/>); each
/// surface sets the static ambient before invoking <c>RequireMeasurement</c> via
/// <see cref="ExecutionContext{TContext}.Run"/>, so the read at the construction seam
/// recovers the origin without changing any user-facing method signatures.
/// </summary>
public record MeasurementAddedTelemetryEvent(
        string BackendMeasurementType,
        MeasurementAddedTelemetryEvent.StartedFromKind? CreatedBy)
    : TelemetryEvent(DataSensitivityLevel.NonSensitive)
{
    /// <summary>
    /// Origin of a newly added measurement; null CreatedBy means no creation surface set the
    /// ambient value.
    /// </summary>
    public enum StartedFromKind
    {
        QuickAdd,
        Wizard,
        Clone
    }

    /// <summary>
    /// Single static ambient shared by all surfaces; it holds a value only inside a Run scope, so
    /// reads outside one yield no origin.
    /// </summary>
    public static ExecutionContext<StartedFromKind> StartedFrom { get; } = new();
}
