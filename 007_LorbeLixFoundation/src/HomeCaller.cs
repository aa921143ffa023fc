/*
 * Gates telemetry on the user's autosend consent, which stays null until the user decides.
 * Warnings raised before the decision are queued, then sent or discarded by the first
 * SetIsAutosendEnabled call; later calls only change the flag. Errors and feedback are forwarded
 * whatever the consent, and notifications only when it is true. NullHomeCaller ignores every call
 * and reports each send as failed.
 */
using System;
using System.Collections.Generic;

namespace LorbeLix.Foundation;

/// <summary>
/// Sends telemetry when necessary. Most functions have no effect
/// if the user did not accept SendAutomatically.
/// </summary>
public class HomeCaller : IHomeCaller
{
    public bool? IsAutosendEnabled { get; private set; } = null;

    public void SetIsAutosendEnabled(bool isEnabled)
    {
        // Only the first decision touches the queue. Once consent is set, TrySendWarning never
        // enqueues again.
        if (IsAutosendEnabled == null)
        {
            if (isEnabled)
            {
                // Flush deferred warnings now that we have user consent.
                // Note that the user may actually decline the sending, which is why we
                // have to queue warnings before consent.
                while (_deferredWarnings.Count > 0)
                {
                    SentryBridge.SendWarning(_deferredWarnings.Dequeue());
                }
            }
            else
            {
                // Discard queued warnings because user declined sending telemetry.
                _deferredWarnings.Clear();
            }
        }

        IsAutosendEnabled = isEnabled;
    }

    /// <summary>
    /// Filled only while consent is null, in arrival order.
    /// </summary>
    private readonly Queue<Exception> _deferredWarnings = [];

    public HomeCaller()
    {
        // Configures the Sentry SDK, so every send that follows goes through it.
        SentryBridge.Init();
    }

    /// <summary>
    /// Sends regardless of IsAutosendEnabled.
    /// </summary>
    public ErrorReportId SendError(Exception exception)
    {
        return SentryBridge.SendError(exception);
    }

    public bool SendFeedback(ErrorReportId reportId, string comment)
    {
        return SentryBridge.SendFeedback(reportId, comment);
    }

    public void TrySendWarning(Exception exception)
    {
        if (IsAutosendEnabled == null)
        {
            // Cannot immediately send per user's desire, so we queue it for later.
            _deferredWarnings.Enqueue(exception);
        }
        else if (IsAutosendEnabled == true)
        {
            SentryBridge.SendWarning(exception);
        }
    }

    public void TrySendNotification(string notification)
    {
        if (IsAutosendEnabled == true)
        {
            SentryBridge.SendNotification(notification);
        }
    }
}

internal class NullHomeCaller : IHomeCaller
{
    public static readonly NullHomeCaller Instance = new();
    public bool? IsAutosendEnabled => null;

    public void SetIsAutosendEnabled(bool isEnabled)
    {
    }

    /// <summary>
    /// The default id has an empty Guid, so IsSuccess is false.
    /// </summary>
    public ErrorReportId SendError(Exception exception)
        => default;

    public bool SendFeedback(ErrorReportId reportId, string comment)
        => false;

    public void TrySendWarning(Exception exception)
    {
    }

    public void TrySendNotification(string notification)
    {
    }
}
