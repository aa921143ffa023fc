/*
 * Formats picoseconds as short text; integer division first truncates the value to whole
 * microseconds.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Primitives;

public static class TimeFormatter
{
   public static string PicosecondsToShortString(long picoseconds) =>
      System.TimeSpan.FromMicroseconds(picoseconds / 1000000).ToShortString();
}
