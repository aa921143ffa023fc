/*
 * Issues increasing long stamps starting at 1, incremented atomically across threads.
 */
namespace LorbeLix.Primitives;

public static class Stamper
{
   private static long _lastStamp;
   public static long GetStamp() => System.Threading.Interlocked.Increment(ref _lastStamp);
}
