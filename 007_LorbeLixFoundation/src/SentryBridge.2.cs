/*
 * Sends reports to Sentry. Init configures the global SDK and a filter, and SendError, SendWarning
 * and SendNotification each capture one event, tag it and fill its scope. Errors carry a memory
 * snapshot, any dump and exception files that exist, and the log files. Warnings carry only the
 * log files, and notifications carry only the memory snapshot. Fingerprints built from the message
 * and stack trace, or from the notification text, control how repeats are grouped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sentry;

namespace LorbeLix.Foundation
{
    class SentryBridge
    {
        /// <summary>
        /// These are the tag keys the before-send filter looks for, and an event with neither is
        /// discarded.
        /// </summary>
        private const string _tagExceptionKey = "TT-Lab-Exception";
        private const string _tagNotificationKey = "TT-Lab-Notification";

        public static void Init()
        {
            SentrySdk.Init(o =>
            {
                o.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
                o.Debug = false;
                // A zero trace sample rate turns off performance tracing, so only captured events
                // are sent.
                o.TracesSampleRate = 0;
                o.IsGlobalModeEnabled = true;
                o.SetBeforeSend((sentryEvent) =>
                {
                    // Each send method here sets one of the two tags, so events captured elsewhere
                    // without them, such as ones the SDK raises on its own, are dropped by
                    // returning null.
                    var sentTypeIsMaybeKnown = sentryEvent.Tags.Any(x => x.Key == _tagExceptionKey || x.Key == _tagNotificationKey);
                    if (!sentTypeIsMaybeKnown)
                    {
                        // This is only to capture situations where we're not capable of determining submission type.
                        return null;
                    }

                    return sentryEvent;
                });
            });
        }

        public static bool SendError(Exception exception)
        {
            // Paths are read before capturing, and AttachIfExists skips any that don't exist.
            string dumpFilePath = Catcher.GetDumpFilePath(out var exceptionFilePath);
            var firstChanceDumpFilePath = Catcher._firstChanceDumpFilePath;
            try
            {
                SentrySdk.CaptureException(exception, scope => 
                {
                    AddMemoryScope(scope);
                    // Grouping by message and stack trace merges identical failures. An exception
                    // that was never thrown has no stack trace and contributes an empty string.
                    scope.Fingerprint = [exception.Message, exception.StackTrace ?? ""];
                    scope.SetTag(_tagExceptionKey, "Error");
                    AttachIfExists(scope, dumpFilePath);
                    AttachIfExists(scope, firstChanceDumpFilePath);
                    AttachIfExists(scope, exceptionFilePath);
                    AttachLogFiles(scope);
                });

                // True only means the capture call returned without throwing.
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged at trace level and reported as false instead of propagating
                // to the caller.
                Context.Logger.LogTrace("SendError, NOK, {Message}", ex.Message);
                return false;
            }
        }

        public static bool SendWarning(Exception exception)
        {
            try
            {
                // The full exception text, including inner exceptions and the stack trace, becomes
                // the message at Warning level.
                SentrySdk.CaptureMessage(exception.ToString(), scope => 
                {
                    scope.Fingerprint = [exception.Message, exception.StackTrace ?? ""];
                    scope.SetTag(_tagExceptionKey, "Warning");
                    AttachLogFiles(scope);
                }, SentryLevel.Warning);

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
            // Unlike the two methods above, this method does not catch exceptions from the
            // capture.
            SentrySdk.CaptureMessage(notification, scope =>
            {
                AddMemoryScope(scope);
                scope.Fingerprint = [notification];
                scope.SetTag(_tagNotificationKey, "Information");
            }, SentryLevel.Info);
        }

        private static void AddMemoryScope(Scope scope)
        {
            // Sizes are preformatted with one decimal and a unit, while collection counts stay
            // numeric.
            var info = ProcessInfoProvider.GetMemoryInfo();
            scope.Contexts["Process Memory"] = new Dictionary<string, object>{
                ["Private"] = $"{info.PrivateMb:F1} Mib",
                ["Working set"] = $"{info.WorkingSetMb:F1} Mib",
                ["Paged"] = $"{info.PagedMb:F1} Mib",
                ["Virtual"] = $"{info.VirtualMb:F1} Mib",
                ["GC heap"] = $"{info.GcHeapMb:F1} Mib",
                ["GC total allocated"] = $"{info.GcAllocatedMb:F1} Mib",
                ["Used Commit"] = $"{info.UsedCommitGb:F1} Gib",
                ["Used RAM"] = $"{info.SystemUsedGb:F1} Gib",
                ["Free RAM"] = $"{info.SystemAvailableGb:F1} Gib",
                ["Total page files"] = $"{info.TotalPageFileGb:F1} Gib",
                ["Available page files"] = $"{info.AvailPageFileGb:F1} Gib",
                ["Gen0 collections"] = info.Gen0Collections,
                ["Gen1 collections"] = info.Gen1Collections,
                ["Gen2 collections"] = info.Gen2Collections,
            };
        }

        private static void AttachLogFiles(Scope scope)
        {
            // Every .log file directly in the log directory is attached, and subdirectories are
            // not searched.
            var logFilePaths = Directory.GetFiles(Context.LogDirectory, "*.log");
            if (logFilePaths.Length == 0)
            {
                return;
            }
            foreach (var path in logFilePaths)
            {
                AttachIfExists(scope, path);
            }
        }

        private static void AttachIfExists(Scope scope, string path)
        {
            if (File.Exists(path))
            {
                scope.AddAttachment(path);
            }
        }
    }
}
