/*
 * Builds two virtual channels from test signals on channels 1 and 2, one combining both and one
 * holding their coincidences, and prints count rates for channel 1 and each virtual channel. A
 * correlation is measured first because its peak position sets the coincidence window, so the
 * steps must run in this order. The tagger assigns the virtual channel numbers, which are kept in
 * CombinedChannel and CoincidenceChannel for the count-rate measurement.
 */
using System;
using System.Linq;
using System.Threading;
using ElriVik.TimeTagger;

namespace Examples
{
    /**
     * This example demonstrates how to use the virtual channels in Coincidence and Combiner.
     */
    public class VirtualChannelsExample : IConsoleExample
    {
        public int CombinedChannel { get; private set; }
        public int CoincidenceChannel { get; private set; }

        public void PerformMeasurement()
        {
            using (var tagger = TT.createTimeTagger())
            {
                tagger.reset();

                Console.WriteLine("Enabling test signal on channel 1.");
                tagger.setTestSignal(1, true);
                Thread.Sleep(500);

                Console.WriteLine("Enabling test signal on channel 2.");
                tagger.setTestSignal(2, true);
                Thread.Sleep(500);

                Console.WriteLine("Create a cross correlation on channels 1 and 2 with 10ps binwidth and 100 points.");
                int binWidth = 10;
                int n_bins = 400;
                Correlation correlation = new Correlation(tagger, 1, 2, binWidth, n_bins);
                Thread.Sleep(2000);

                var data = correlation.getData().ToList();
                // IndexOf returns the first bin that holds the maximum, so ties go to the lowest
                // index. The absolute value of that bin's index becomes the window, so a peak at
                // -250 gives 250.
                var idx = data.IndexOf(data.Max());
                long delay = Math.Abs(correlation.getIndex()[idx]);

                Combiner combiner = new Combiner(tagger, new Int32[] { 1, 2 });
                Console.WriteLine("\nCreated a virtual channel that contains all tags of channel 1 and channel 2.");
                CombinedChannel = combiner.getChannel();
                Console.WriteLine($"The virtual channel was assigned the channel number: {CombinedChannel}.");

                Coincidence coincidence = new Coincidence(tagger, new Int32[] { 1, 2 }, delay);
                Console.WriteLine($"\nCreated a virtual channel that contains coincidence clicks " +
                    $"of channel 1 and channel 2 within a +-{delay}ps window.");
                CoincidenceChannel = coincidence.getChannel();
                Console.WriteLine($"The virtual channel was assigned the channel number: {CoincidenceChannel}.");

                // The channel numbers read back from the virtual channels are used here just like
                // physical inputs, alongside channel 1.
                Countrate countrate = new Countrate(tagger, new Int32[] { 1, CombinedChannel, CoincidenceChannel });
                Console.WriteLine("\nCreate a count-rate on channel 1 and the virtual channels.");
                Thread.Sleep(5000);

                double[] data1 = countrate.getData();
                Console.WriteLine($"Count rates for:-" +
                    $"\nChannel 1:\t{data1[0]:F2} counts/s" +
                    $"\nCH1 and CH2:\t{data1[1]:F2} counts/s" +
                    $"\nCoincidences:\t{data1[2]:F2} counts/s.");
                // Objects are disposed in reverse order of creation, so each measurement is
                // released before the virtual channels it reads.
                countrate.Dispose();
                coincidence.Dispose();
                combiner.Dispose();
                correlation.Dispose();
            }
        }
    }
}
