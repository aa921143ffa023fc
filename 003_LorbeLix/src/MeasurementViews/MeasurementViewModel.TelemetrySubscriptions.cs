/*
 * Builds the telemetry events for chart axis-limit changes and legend moves. Each event is tagged
 * with the measurement's API name, or "Unknown" when that name is missing.
 */
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Primitives;

namespace LorbeLix.MeasurementViews;

public sealed partial class MeasurementViewModel
{
    /// <summary>
    /// Only whether each limit is finite is recorded, not its value. For example, xMin =
    /// double.NegativeInfinity gives XMin = false.
    /// </summary>
    private AxisLimitsTelemetryEvent CreateAxisLimitsTelemetryEvent(double xMin, double xMax, double yMin, double yMax) =>
        new(Measurement.Description?.ApiName ?? "Unknown", 
            double.IsFinite(xMin), 
            double.IsFinite(xMax), 
            double.IsFinite(yMin), 
            double.IsFinite(yMax));

    private LegendMovedTelemetryEvent CreateLegendMovedTelemetryEvent(CornerPosition position) =>
        new(Measurement.Description?.ApiName ?? "Unknown", position);

    private record AxisLimitsTelemetryEvent(string BackendMeasurementType, bool XMin, bool XMax, bool YMin, bool YMax) : TelemetryEvent(1);

    private record LegendMovedTelemetryEvent(string BackendMeasurementType, CornerPosition Position) : TelemetryEvent(1);
}
