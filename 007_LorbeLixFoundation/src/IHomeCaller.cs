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
    ///     @returns The id of the report; its IsSuccess tells whether it was sent.
    /// </summary>
    /// <param name="exception">Exception that caused the error.</param>
    /// ---------------------------------------------------------------------------------------------
    ErrorReportId SendError(Exception exception);

    /// <summary>
    /// Attaches the user's comment to the report that SendError returned.
    /// </summary>
    bool SendFeedback(ErrorReportId reportId, string comment);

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
