/*
 * Formats TimeSpan values as short clock-style text or as compact unit-suffixed text.
 */
using System;
using System.Text;

namespace LorbeLix.Foundation;

public static class TimeSpanExtensions
{
    /// <summary>
    /// Spans of an hour or more print total hours, then minutes and seconds, so 26h 5m 3s gives
    /// "26:05:03". Negative spans fall back to the default format.
    /// </summary>
    public static string ToShortString(this TimeSpan timeSpan)
    {
        return timeSpan.TotalHours >= 1.0 ? ((int)timeSpan.TotalHours).ToString("D2") + timeSpan.ToString(@"\:mm\:ss")
        : timeSpan.TotalSeconds >= 0.0 ? timeSpan.ToString(@"mm\:ss")
        : timeSpan.ToString();
    }

    public static string ToCompactString(this TimeSpan span)
    {
        if (span < TimeSpan.Zero)
        {
            return "-" + ToCompactString(span.Negate());
        }

        var builder = new StringBuilder();
        var daysPrinted = span.Days > 0;
        if (daysPrinted)
        {
            builder.Append($"{span.Days}d");
        }

        var hoursPrinted = span.Hours > 0 || daysPrinted;
        if (hoursPrinted)
        {
            builder.Append($" {span.Hours}h");
        }

        if (span.Minutes > 0 || hoursPrinted)
        {
            builder.Append($" {span.Minutes}m");
        }

        // Seconds appear only below one hour: 90 seconds gives "1m 30s", one day and five minutes
        // gives "1d 0h 5m", and zero gives "0s".
        if (span.TotalHours < 1)
        {
            builder.Append($" {span.Seconds}s");
        }

        return builder.ToString().TrimStart();
    }
}
