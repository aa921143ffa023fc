/*
 * Maps notification severities to logging levels and tells whether a measurement may start. An
 * unknown severity throws the exception from Checker, and only the Stopped, Finished or Paused
 * states allow a start.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;

namespace LorbeLix.Primitives;

public static class EnumExtensions {
    public static LogLevel ToLogLevel(this NotificationSeverity severity) => severity switch {
        NotificationSeverity.Information => LogLevel.Information,
        NotificationSeverity.Warning => LogLevel.Warning,
        NotificationSeverity.Error => LogLevel.Error,
        _ => throw Checker.NewWrongPlaceException(),
    };

    public static bool CanStart(this MeasurementState state) =>
        state is MeasurementState.Stopped or MeasurementState.Finished or MeasurementState.Paused;
}
