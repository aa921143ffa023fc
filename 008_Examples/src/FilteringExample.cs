/*
 * Shows how a conditional filter between channel 1 and channel 5 changes the measured count rates.
 * Rates for both channels are printed once with both test signals on and again after channel 1 is
 * switched off. The filter is removed before the tagger is disposed.
 */
using System;
using System.Threading;
using ElriVik.TimeTagger;

namespace Examples
{
    /**
     * This example demonstrates how to use the conditional filter.
     */
    public class FilteringExample : IConsoleExample
    {
        public void PerformMeasurement()
        {
            using (var tagger = TT.createTimeTagger())
            {
                tagger.reset();

                Console.WriteLine("Enabling event filter.");
                tagger.setConditionalFilter(new Int32[] { 1 }, new Int32[] { 5 });

                Console.WriteLine("Enabling test signal on channel 1 and 5.");
                tagger.setTestSignal(1, true);
                tagger.setTestSignal(5, true);
                Thread.Sleep(500);
                Countrate countrate = new Countrate(tagger, new Int32[] { 1, 5 });
                // Wait for the countrate to stabilize and then clear
                tagger.sync();
                // Clearing right after sync drops the counts gathered so far, so the one-second
                // sleep that follows defines the averaging window.
                countrate.clear();
                Thread.Sleep(1000);
                double[] data1 = countrate.getData();
                Console.WriteLine($"Count rates for:-\nChannel 1: {data1[0]} counts/s\nChannel 5: {data1[1]} counts/s");

                Console.WriteLine("Disabling test signal on Channel 1");
                tagger.setTestSignal(1, false);
                // Wait for the countrate relect new measurement conditions, and clear measurement after
                tagger.sync();
                // The same sync-then-clear step, so the second reading covers only the time after
                // channel 1 was switched off.
                countrate.clear();
                Thread.Sleep(1000);
                double[] data2 = countrate.getData();
                Console.WriteLine($"Count rates for:-\nChannel 1: {data2[0]} counts/s\nChannel 5: {data2[1]} counts/s");
                countrate.Dispose();

                tagger.clearConditionalFilter();
            }
        }
    }
}
