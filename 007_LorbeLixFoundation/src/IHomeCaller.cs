using System;

namespace LorbeLix.Foundation;

public interface IHomeCaller
{
    /// <summary>
    /// Null means the user has not yet chosen whether reports are sent automatically.
    /// </summary>
    bool? IsAutosendEnabled { get; }
    void SetIsAutosendEnabled(bool isEnabled);

    /// ---------------------------------------------------------------------------------------------
    /// <summary>
    ///     Sends an error report to the home server including the specified exception information
    ///     and collected telemetry data. It generally also triggers a shutdown.
    ///     @returns A flag indicating whether or not the report was sent successfully.
    /// </summary>
    /// <param name="exception">Exception that caused the error.</param>
    /// ---------------------------------------------------------------------------------------------
    bool SendError(Exception exception);

    /// ---------------------------------------------------------------------------------------------
    /// <summary>
    ///     Sends a warning report to the home server including the specified exception information and
    ///     collected telemetry data that generally leads to a less disruptive user experience.
    /// </summary>
    /// ---------------------------------------------------------------------------------------------
    void TrySendWarning(Exception exception);

    /// <summary>
    /// Like the warning method, the Try prefix means it reports no outcome to the caller.
    /// </summary>
    void TrySendNotification(string notification);
}
