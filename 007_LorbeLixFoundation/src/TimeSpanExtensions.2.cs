using System;

namespace LorbeLix.Foundation
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Hours past 24 stay in the hour field: 26.5 h gives "26:30:00". Negative spans use the
        /// default format.
        /// </summary>
        public static string ToShortString(this TimeSpan timeSpan)
        {
            if (timeSpan.TotalHours >= 1)
            {
                return $"{(int)timeSpan.TotalHours:D2}" + $"{timeSpan:\\:mm\\:ss}";
            }
            if (timeSpan.TotalSeconds >= 0)
            {
                // 1 hour > x >= 0
                return $"{timeSpan:mm\\:ss}";
            }
            // x < 0
            // It's an edge case where 0 to 1 second is negative due to the imprecision of C#, and we do get TotalSeconds like -5e-15.
            return $"{timeSpan}";
        }
    }
}
