/*
 * Pairs required measurement data with an optional untyped monitor backend object.
 */
namespace LorbeLix.Measurements.Base;

public class DataFrame
{
    public required IReadOnlyList<MeasurementData> MeasurementData { get; init; }
    public object MonitorBackendData { get; init; }
}
