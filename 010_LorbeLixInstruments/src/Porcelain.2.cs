/*
 * Maps raw backend message text to a suppression decision, a message id or friendlier exception
 * text. Matching uses substrings, prefixes, exact equality or a regex, tested in a fixed order in
 * which the first hit wins. Unmatched text yields BackendMessageId.None or the original message.
 */
namespace LorbeLix.Instruments
{
    using System;
    using System.Text.RegularExpressions;

    public static class Porcelain
    {
        public static bool IsMessageSuppressed(string message)
        {
            if (message.Contains("To generate a test signal, use a Signal Generator"))
            {
                return true;
            }

            return false;
        }

        public static (BackendMessageId, string?) GetBackendMessageId(string message)
        {
            // Both parts must appear; a USB error raised elsewhere does not count as a disconnect.
            if (message.Contains("Got the USB error") && message.Contains("in 'ReadFromBlockPipeOut'"))
            {
                return (BackendMessageId.DeviceDisconnected, default);
            }

            // Captures the text between 'Time Tagger ' and ' reconnected', e.g. 'Time Tagger A1B2
            // reconnected.' gives the id with 'A1B2'. The unescaped dot matches any character.
            var reconnectRegexMatch = Regex.Match(message, "Time Tagger (.+) reconnected.");
            if (reconnectRegexMatch.Success)
            {
                return (BackendMessageId.DeviceReconnected, reconnectRegexMatch.Groups[1].Value);
            }

            if (message.Contains("Software PLL locked"))
            {
                return (BackendMessageId.SoftwareClockLocked, default);
            }

            // 'Software PLL lock lost' does not contain 'Software PLL locked', so these two checks
            // cannot shadow each other.
            if (message.Contains("Software PLL lock lost"))
            {
                return (BackendMessageId.SoftwareClockLockLost, default);
            }

            if (message.StartsWith("No license file found or no Time Tagger connected."))
            {
                return (BackendMessageId.NoLicenseFileOrNoDeviceConnected, default);
            }

            if (message == "bad allocation")
            {
                return (BackendMessageId.BadAllocation, default);
            }

            if (message == "All steps must be positive.")
            {
                return (BackendMessageId.AllStepsMustBePositive, default);
            }

            return (BackendMessageId.None, default);
        }

        public static string RetellMessage(this Exception exception)
        {
            var message = exception.Message;

            // Case-insensitive and substring-based here, unlike the exact 'bad allocation' match
            // in GetBackendMessageId.
            if (message.Contains("bad allocation", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Out of memory exception.";
            }

            if (message == "one of the groups is empty")
            {
                // Capitalises the first letter and adds a full stop, giving 'One of the groups is
                // empty.'.
                return message.Substring(0, 1).ToUpperInvariant() + message.Substring(1) + ".";
            }

            return message;
        }
    }
}
