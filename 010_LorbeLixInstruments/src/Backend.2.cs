/*
 * Routes the backend's log output into this program's logging and turns some backend messages into
 * static events. Initialize installs the callback, so it must run before any backend message can
 * reach this class. ProcessBackendMessage splits each message, drops suppressed messages and
 * repeats, logs the rest, and raises the event that matches the message ID. Repeats are tracked in
 * the shared _messageTimeStamps dictionary, which gains one entry for each distinct origin and
 * details pair.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using ElriVik.TimeTagger;
using static System.Environment;

namespace LorbeLix.Instruments;

/// <summary>
/// Provides means to manage the backend that handles the actual data acquisitions.
/// </summary>
internal static class Backend
{
    private static readonly ILogger<Context> _logger = Context.Logger;

    private static readonly TimeSpan _messageSkipInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Holds the last logged time for each origin-plus-details key; a dropped repeat does not
    /// update it, so the one-second window counts from the last message actually logged.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _messageTimeStamps = [];

    /// <summary>
    /// The device was disconnected.
    /// </summary>
    public static event EventHandler? DeviceDisconnected;

    /// <summary>
    /// The device was reconnected.
    /// </summary>
    public static event EventHandler<DeviceReconnectedEventArgs>? DeviceReconnected;

    /// <summary>
    /// The software clock was locked.
    /// </summary>
    public static event EventHandler? SoftwareClockLocked;

    /// <summary>
    /// The software clock was lost.
    /// </summary>
    public static event EventHandler? SoftwareClockLockLost;

    /// <summary>
    /// Initializes the backend.
    /// </summary>
    public static void Initialize()
    {
        if (ProcessorCount > 64)
        {
            _logger.LogInformation("More than 64 processors? Interesting.");
        }
        else
        {
            PlatformMethods.GiveProcessorAway();
        }

        if (!Is64BitProcess)
        {
            _logger.LogInformation("The process is running in the 32-bit mode. For improved performance, please change the project settings such that it is running in the 64-bit mode.");
        }

        TT.setLogger((logLevel, message) =>
        {
            Safe.Call(() => ProcessBackendMessage(logLevel, message),
                () => $"Cannot process the backend message '{message}'.");
        });
    }

    // This method is called from the backend, hence it should be as good and
    // robust as possible.
    private static void ProcessBackendMessage(int logLevel, string message)
    {
        var (time, origin, details) = GetSeperatedLogMessage(message);

        if (Porcelain.IsMessageSuppressed(message))
        {
            return;
        }

        var merged = $"{origin} {details}";

        // Example: if a message was logged at 10.2 s, the same origin and details at 10.9 s fall
        // inside [10.2, 11.2) and are dropped. At 11.3 s it is logged and becomes the new
        // reference. A time earlier than the stored one is always logged.
        if (_messageTimeStamps.TryGetValue(merged, out var timeStamp) &&
            time >= timeStamp && time < timeStamp + _messageSkipInterval)
        {
            return;
        }

        _messageTimeStamps[merged] = time;
        // The mapped level carries only the origin text, and the full message goes out at debug
        // level. ToMsLogLevel throws for levels other than Info, Warn and Error, so such a message
        // raises no event.
        _logger.Log(((ElriVik.TimeTagger.LogLevel)logLevel).ToMsLogLevel(), origin);
        _logger.LogDebug(message);

        var (backendMessageId, serialNumber) = Porcelain.GetBackendMessageId(message);

        switch (backendMessageId)
        {
            case BackendMessageId.DeviceDisconnected:
            {
                DeviceDisconnected?.Invoke(null, EventArgs.Empty);
                break;
            }
            case BackendMessageId.DeviceReconnected:
            {
                DeviceReconnected?.Invoke(null, new DeviceReconnectedEventArgs { SerialNumber = serialNumber });
                break;
            }
            case BackendMessageId.SoftwareClockLocked:
            {
                SoftwareClockLocked?.Invoke(null, EventArgs.Empty);
                break;
            }
            case BackendMessageId.SoftwareClockLockLost:
            {
                SoftwareClockLockLost?.Invoke(null, EventArgs.Empty);
                break;
            }
            case BackendMessageId.None:
                break;
            default:
                Checker.ShouldNotBeHere();
                break;
        }
    }

    private static (DateTime time, string origin, string details) GetSeperatedLogMessage(string siLogMessage)
    {
        // The search for the splitting colon starts four characters past the first colon, so a
        // colon in that span is skipped: with the first colon at index 2, the search begins at 6
        // and passes over a colon at 5. If the text before it does not parse as a time, time keeps
        // its default value. Details run from the last '(' to the end, with the parenthesis
        // included.
        var codeOriginColonIndex = siLogMessage.IndexOf(':', siLogMessage.IndexOf(':') + 4);
        var detailsOpeningParenthesesIndex = siLogMessage.LastIndexOf('(');
        DateTime.TryParse(siLogMessage[..codeOriginColonIndex], out var time);
        var origin = siLogMessage[(codeOriginColonIndex + 1)..detailsOpeningParenthesesIndex].Trim();
        var details = siLogMessage[detailsOpeningParenthesesIndex..].Trim();
        return (time, origin, details);
    }
}
