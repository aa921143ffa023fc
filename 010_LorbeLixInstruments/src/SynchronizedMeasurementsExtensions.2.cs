/*
 * Waits for a SynchronizedMeasurements to finish by polling isRunning every 100 ms, with or
 * without a millisecond timeout. It also picks a timed or an open-ended start from a nullable
 * duration.
 */
namespace LorbeLix.Instruments
{
    using System;
    using System.Threading;
    using ElriVik.TimeTagger;

    public static class SynchronizedMeasurementsExtensions
    {
        public static bool waitUntilFinishedWorkaround(this SynchronizedMeasurements synchronizedMeasurements, long timeout)
        {
            // A negative timeout waits without limit and so always returns true.
            if (timeout < 0)
            {
                return waitUntilFinishedWorkaround(synchronizedMeasurements);
            }

            var startTime = DateTime.Now;
            // Returns false once timeout milliseconds pass while the measurements still run. A
            // zero timeout returns false at once without checking.
            while ((DateTime.Now - startTime).TotalMilliseconds < timeout)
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
            // Null means run until stopped; a value is handed to startFor unchanged.
            if (capture_duration != null)
            {
                synchronizedMeasurements.startFor(capture_duration.Value);
            }
            else
            {
                synchronizedMeasurements.start();
            }
        }
    }
}
