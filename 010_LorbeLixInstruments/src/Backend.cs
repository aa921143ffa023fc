/*
 * Bridges the time-tagger library into the application. Initialize adjusts processor handling,
 * warns when the process is 32-bit, and registers a logger callback with TT.setLogger. Every
 * library message then goes through ProcessBackendMessage. It splits off the timestamp and source,
 * drops suppressed messages and repeats of the same text and source within one second, logs the
 * rest, and raises the static events for recognised messages. The repeat filter keeps its state in
 * one dictionary shared by all calls.
 */
using System.Reactive.Linq;
using LorbeLix.Foundation;
using ElriVik.TimeTagger;
using Microsoft.Extensions.Logging;
using LogLevel = ElriVik.TimeTagger.LogLevel;

namespace LorbeLix.Instruments;

using Loggers = Foundation.Context;

/// <summary>
/// Serves as the interface of the firefly backend to the instruments module, zinks necesssary event sources by registering itself with the backend.
/// </summary>
internal static class Backend
{
    /// <summary>
    /// Disconnect of one of the compatible high-resolution time taggers has been detected.
    /// </summary>
    public static event EventHandler? DeviceDisconnected;

    /// <summary>
    /// Reconnect of one of the compatible high-resolution time taggers has been detected.
    /// </summary>
    public static event EventHandler<DeviceReconnectedEventArgs>? DeviceReconnected;

    /// <summary>
    /// The clock synchronization has been set up successfully, the software-based synchronization is locked.
    /// </summary>
    public static event EventHandler? SoftwareClockLocked;

    /// <summary>
    /// The software-based synchronization has lost the lock.
    /// </summary>
    public static event EventHandler? SoftwareClockLockLost;

    /// <summary>
    /// Install hooks for providing the TT backend with runtime information that it could not obtain its own. Install also possible exception handlers.
    /// </summary>
    public static void Initialize()
    {
        // PlatformMethods.GiveProcessorAway is called only when the machine reports 64 processors
        // or fewer; above that it is skipped and only logged.
        if (Environment.ProcessorCount > 64)
        {
            _logger.LogInformation("More than 64 processors? Interesting.");
        }
        else
        {
            PlatformMethods.GiveProcessorAway();
        }

        if (!Environment.Is64BitProcess)
        {
            _logger.LogInformation("The process is running in the 32-bit mode. For improved performance, please change the project settings such that it is running in the 64-bit mode.");
        }
        TT.setLogger((logLevel, message) => Safe.Call(() => ProcessBackendMessage(logLevel, message),
                                     () => $"Cannot process the backend message '{message}'."));
    }

    static void ProcessBackendMessage(int logLevel, string message)
    {
        var (timestamp, shortMessage, source) = GetSeperatedLogMessage(message);
        if (Porcelain.IsMessageSuppressed(message))
            return;
        var messageKey = shortMessage + " " + source;
        // A message is dropped when the same text and source was last logged at or before its
        // timestamp and less than one second earlier. For example, a repeat 0.7 s later is dropped
        // and one 1.2 s later is logged. Dropped repeats do not move the stored time, and a
        // timestamp earlier than the stored one is always logged.
        if (_messageTimeStamps.TryGetValue(messageKey, out var lastMessageTimestamp)
            && lastMessageTimestamp <= timestamp
            && timestamp < lastMessageTimestamp + _messageSkipInterval)
            return;
        _messageTimeStamps[messageKey] = timestamp;
        // The library's integer level is cast and mapped with ToMsLogLevel; the short text goes
        // out at that level, the full raw line only at Debug.
        _logger.Log(((LogLevel)logLevel).ToMsLogLevel(), shortMessage);
        _logger.LogDebug(message);

        // Event dispatch comes after the repeat filter, so a disconnect or lock message repeated
        // within the second raises no second event.
        var (uniqueMessageId, messageData) = Porcelain.GetBackendMessageId(message);
        switch (uniqueMessageId)
        {
            case BackendMessageId.DeviceDisconnected: DeviceDisconnected?.Invoke(null, EventArgs.Empty); break;
            case BackendMessageId.DeviceReconnected:
                // The data extracted by Porcelain.GetBackendMessageId is passed on as the serial
                // number; events use a null sender because the class is static.
                DeviceReconnected?.Invoke(null,
                                          new DeviceReconnectedEventArgs()
                                          {
                                              SerialNumber = messageData
                                          }); break;
            case BackendMessageId.SoftwareClockLocked: SoftwareClockLocked?.Invoke(null, EventArgs.Empty); break;
            case BackendMessageId.SoftwareClockLockLost: SoftwareClockLockLost?.Invoke(null, EventArgs.Empty); break;
            // These are various log messages and deliberately made no events
            case BackendMessageId.None: break;
            default: Checker.ShouldNotBeHere(); break;
        }
    }

    /// <summary>
    /// Parses the log text provided by SiLib's setLogger function. A typical message looks like this:
    /// 2025-02-19 20:09:37.886: [LEVEL (SOURCE)] Message
    /// We make some assumptions on the message length and we guess where the source code ends and where the message starts
    /// </summary>
    /// <param name="siLogMessage"></param>
    /// <returns>Timestamp, LEVEL MESSAGE, (SOURCE)</returns>
    private static (DateTime, string, string) GetSeperatedLogMessage(string siLogMessage)
    {
        // The first colon lies between hours and minutes; searching from four characters later
        // skips the minutes-seconds colon and finds the colon that ends the timestamp.
        var separator = siLogMessage.IndexOf(':', siLogMessage.IndexOf(':') + 4);
        var lastOpeningBracket = siLogMessage.LastIndexOf('(');
        // If parsing fails the timestamp stays DateTime.MinValue, and that value then feeds the
        // repeat filter.
        DateTime.TryParse(siLogMessage[..separator], out var timestamp);
        // Text between the timestamp colon and the last '(' becomes the short message, and
        // everything from that '(' to the end becomes the source, so a '(' inside the message
        // moves the split there.
        var before = siLogMessage[(separator + 1)..lastOpeningBracket].Trim();
        var source = siLogMessage[lastOpeningBracket..].Trim();
        return (timestamp, before, source);
    }

    static readonly ILogger<Loggers> _logger = Loggers.Logger;
    static readonly TimeSpan _messageSkipInterval = TimeSpan.FromSeconds(1);
    static readonly Dictionary<string, DateTime> _messageTimeStamps = [];
}
