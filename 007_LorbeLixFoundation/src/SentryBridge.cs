/*
 * Sends errors, warnings, notifications and feedback through the Sentry SDK, which Init configures
 * once. Every event captured here gets a tag from this class, and the before-send filter drops any
 * event without one. Errors and notifications carry a memory snapshot, and errors and warnings
 * attach all log files. The id returned by SendError is what SendFeedback needs to link feedback
 * to that error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sentry;

namespace LorbeLix.Foundation;

/// <summary>
/// Deals with collecting and sending telemetry.
/// </summary>
internal class SentryBridge
{
    private const string _tagExceptionKey = "TT-Lab-Exception";
    private const string _tagNotificationKey = "TT-Lab-Notification";

    public static void Init()
    {
        SentrySdk.Init(o =>
        {
            // Safe to be exposed for we are using 3rd party stuff, also required to be client-side
            // reference: https://docs.sentry.io/product/sentry-basics/dsn-explainer/.
            o.Dsn = "https://PUBLIC_KEY@o0.ingest.sentry.example/PROJECT_ID";
            o.Debug = false;
            // A rate of zero sends no performance traces, only the captured events.
            o.TracesSampleRate = 0.0;
            // Global mode keeps one scope for the whole process rather than one per thread.
            o.IsGlobalModeEnabled = true;
            // Added to every event, so reports from separate runs of the app can be told apart.
            o.DefaultTags["process.id"] = Environment.ProcessId.ToString();
            o.SetBeforeSend(
                x =>
                {
                    // Skip the event if it does not contain a tag we intentionally set.
                    //
                    // This filters out events that we did not directly trigger,
                    // i.e. that are caused by 3rd party code (e.g. Avalonia).
                    var hasOurTag = x.Tags.Any(
                        y => y.Key is
                            _tagExceptionKey or
                            _tagNotificationKey);
                    // Returning null drops the event before it is sent.
                    return hasOurTag ? x : null;
                });
        });
    }

    public static ErrorReportId SendError(Exception exception)
    {
        SentryId id;
        try
        {
            id = SentrySdk.CaptureException(
                exception,
                scope =>
                {
                    // Runs inside the capture callback, so the memory figures are taken at the
                    // moment of the error.
                    AddMemoryScope(scope);

                    // Attempting to limit whether this is considered a new issue or not.
                    scope.Fingerprint =
                    [
                        exception.Message,
                        exception.StackTrace ?? ""
                    ];
                    // Without this tag the before-send filter in Init would drop the event.
                    scope.SetTag(_tagExceptionKey, "Error");
                    AttachLogFiles(scope);
                });
            // An empty id means the SDK did not capture the event. The default ErrorReportId
            // returned then has IsSuccess false.
            if (id == SentryId.Empty)
            {
                Context.Logger.LogTrace("SendError, NOK, the event was not captured");
                return default;
            }
        }
        catch (Exception ex)
        {
            Context.Logger.LogTrace("SendError, NOK, {Message}", ex.Message);
            return default;
        }

        return new ErrorReportId(id);
    }

    public static bool SendFeedback(ErrorReportId reportId, string comment)
    {
        try
        {
            // Feedback needs an id from a captured error and text that is not just whitespace.
            if (!reportId.IsSuccess || string.IsNullOrWhiteSpace(comment))
            {
                return false;
            }

            return CaptureFeedback(comment, new SentryId(reportId.Value));
        }
        catch (Exception ex)
        {
            Context.Logger.LogTrace("SendFeedback, NOK, {Message}", ex.Message);
            return false;
        }
    }

    private static bool CaptureFeedback(string comment, SentryId? eventId)
    {
        // Only the trimmed comment and the linked event id are set; the other fields stay null.
        SentrySdk.CaptureFeedback(
            new SentryFeedback(comment.Trim(), null, null, null, null, eventId),
            out var result,
            (Scope?)null,
            null);
        if (result == CaptureFeedbackResult.Success)
        {
            return true;
        }

        Context.Logger.LogTrace("CaptureFeedback, NOK, {Result}", result);
        return false;
    }

    /// <summary>
    /// Sends the exception's full text as a Warning-level message. A result of true means the call
    /// did not throw, not that the event was accepted.
    /// </summary>
    public static bool SendWarning(Exception exception)
    {
        try
        {
            SentrySdk.CaptureMessage(
                exception.ToString(),
                x =>
                {
                    // Attempting to limit whether this is considered a new issue or not.
                    x.Fingerprint =
                    [
                        exception.Message,
                        exception.StackTrace ?? ""
                    ];
                    // The Warning tag lets the event through the before-send filter. No memory
                    // context is attached here.
                    x.SetTag(_tagExceptionKey, "Warning");
                    AttachLogFiles(x);
                },
                SentryLevel.Warning);
            return true;
        }
        catch (Exception ex)
        {
            Context.Logger.LogTrace("SendWarning, NOK, {Message}", ex.Message);
            return false;
        }
    }

    public static void SendNotification(string notification)
    {
        SentrySdk.CaptureMessage(
            notification,
            scope =>
            {
                AddMemoryScope(scope);

                // Attempting to limit whether this is considered a new issue or not.
                scope.Fingerprint = [notification];
                scope.SetTag(_tagNotificationKey, "Information");
            },
            SentryLevel.Info);
    }

    private static void AddMemoryScope(Scope scope)
    {
        var memoryInfo = ProcessInfoProvider.GetMemoryInfo();
        // Each size is formatted to one decimal, so 1234.56 becomes "1234.6 Mib". Collection
        // counts are stored as raw numbers.
        scope.Contexts["Process Memory"] = new Dictionary<string, object>
        {
            ["Private"] = $"{memoryInfo.PrivateMb:F1} Mib",
            ["Working set"] = $"{memoryInfo.WorkingSetMb:F1} Mib",
            ["Paged"] = $"{memoryInfo.PagedMb:F1} Mib",
            ["Virtual"] = $"{memoryInfo.VirtualMb:F1} Mib",
            ["GC heap"] = $"{memoryInfo.GcHeapMb:F1} Mib",
            ["GC total allocated"] = $"{memoryInfo.GcAllocatedMb:F1} Mib",
            ["Used Commit"] = $"{memoryInfo.UsedCommitGb:F1} Gib",
            ["Used RAM"] = $"{memoryInfo.SystemUsedGb:F1} Gib",
            ["Free RAM"] = $"{memoryInfo.SystemAvailableGb:F1} Gib",
            ["Total page files"] = $"{memoryInfo.TotalPageFileGb:F1} Gib",
            ["Available page files"] = $"{memoryInfo.AvailPageFileGb:F1} Gib",
            ["Gen0 collections"] = memoryInfo.Gen0Collections,
            ["Gen1 collections"] = memoryInfo.Gen1Collections,
            ["Gen2 collections"] = memoryInfo.Gen2Collections
        };
    }

    private static void AttachLogFiles(Scope scope)
    {
        // Lists only the top level of the log directory; subfolders are not searched.
        var files = Directory.GetFiles(Context.LogDirectory, "*.log");
        if (files.Length == 0)
        {
            return;
        }

        foreach (var file in files)
        {
            // Checks again because a listed file may have been removed since the listing.
            AttachIfExists(scope, file);
        }
    }

    private static void AttachIfExists(Scope scope, string path)
    {
        if (File.Exists(path))
        {
            scope.AddAttachment(path, AttachmentType.Default);
        }
    }
}
