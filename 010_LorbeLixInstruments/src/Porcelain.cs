/*
 * Classifies and rewords backend text with pure string tests and no shared state: one hides a
 * notice, one maps a message to a BackendMessageId plus an optional captured value, and one turns
 * an exception into a user-facing message.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ElriVik.TimeTagger;

#pragma warning disable SA1200 // Using directives should be placed correctly
using TimeTagger = ElriVik.TimeTagger.TimeTagger;
#pragma warning restore SA1200 // Using directives should be placed correctly

namespace LorbeLix.Instruments;

public static class Porcelain
{
    /// <summary>
    /// This is a case-sensitive substring test, so any other text, including an empty string, is
    /// not suppressed.
    /// </summary>
    public static bool IsMessageSuppressed(string message)
    {
        // Filter out informational TimeTagger messages about a missing test-signal generator.
        if (message.Contains("To generate a test signal, use a Signal Generator"))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The tests run in order and the first hit wins. Only the reconnect case fills the second
    /// item: "Time Tagger X1 reconnected." gives (DeviceReconnected, "X1"). Anything unmatched
    /// gives (None, null).
    /// </summary>
    public static (BackendMessageId, string?) GetBackendMessageId(string message)
    {
        if (message.Contains("Got the USB error") && message.Contains("in 'ReadFromBlockPipeOut'"))
        {
            return (BackendMessageId.DeviceDisconnected, null);
        }

        var match = Regex.Match(message, "Time Tagger (.+) reconnected.");
        if (match.Success)
        {
            return (BackendMessageId.DeviceReconnected, match.Groups[1].Value);
        }

        if (message.Contains("Software PLL locked"))
        {
            return (BackendMessageId.SoftwareClockLocked, null);
        }

        if (message.Contains("Software PLL lock lost"))
        {
            return (BackendMessageId.SoftwareClockLockLost, null);
        }

        if (message.StartsWith("No license file found or no Time Tagger connected."))
        {
            return (BackendMessageId.NoLicenseFileOrNoDeviceConnected, null);
        }

        if (message == "bad allocation")
        {
            return (BackendMessageId.BadAllocation, null);
        }

        if (message == "All steps must be positive.")
        {
            return (BackendMessageId.AllStepsMustBePositive, null);
        }

        if (message.StartsWith("o squared too large"))
        {
            return (BackendMessageId.O_SQUARED_TOO_LARGE, null);
        }

        if (message.StartsWith("m too big"))
        {
            return (BackendMessageId.M_TOO_BIG, null);
        }

        return (BackendMessageId.None, null);
    }

    public static string RetellMessage(this Exception exception)
    {
        var message = exception.Message;

        // Unlike GetBackendMessageId, this test ignores case and matches anywhere in the text.
        if (message.Contains("bad allocation", StringComparison.InvariantCultureIgnoreCase))
        {
            return "Out of memory exception.";
        }

        // Only this exact text is reworded, becoming "One of the groups is empty.". Every other
        // message passes through unchanged.
        if (message == "one of the groups is empty")
        {
            return $"{message[..1].ToUpperInvariant()}{message[1..]}.";
        }

        return message;
    }
}
