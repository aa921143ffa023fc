/*
 * Blocking helpers for SynchronizedMeasurements. The two waits poll isRunning every 100 ms on the
 * calling thread, and the starter chooses between a timed start and an open-ended one.
 */
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments;

public static class SynchronizedMeasurementsExtensions
{
    public static bool waitUntilFinishedWorkaround(this SynchronizedMeasurements synchronizedMeasurements, long timeout)
    {
        // A negative timeout falls back to the unbounded wait, which can only return true.
        if (timeout < 0)
        {
            return waitUntilFinishedWorkaround(synchronizedMeasurements);
        }
        var start = DateTime.Now;
        while ((DateTime.Now - start).TotalMilliseconds < timeout)
        {
            if (!synchronizedMeasurements.isRunning())
            {
                return true;
            }
            Thread.Sleep(100);
        }
        return false;
    }

    public static bool waitUntilFinishedWorkaround(this SynchronizedMeasurements synchronizedMeasurements)
    {
        while (synchronizedMeasurements.isRunning())
        {
            Thread.Sleep(100);
        }
        return true;
    }

    public static void startUniversal(this SynchronizedMeasurements synchronizedMeasurements, long? capture_duration)
    {
        // Null leads to start() with no duration, while any value, zero included, goes to
        // startFor.
        if(capture_duration != null)
        {
            synchronizedMeasurements.startFor(capture_duration.Value);
        }
        else
        {
            synchronizedMeasurements.start();
        }
    }
}
