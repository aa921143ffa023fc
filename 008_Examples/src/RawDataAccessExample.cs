using System;
using System.Threading;
using ElriVik.TimeTagger;

namespace Examples
{
    /**
     * This example demonstrates how to use direct access to the time tags.
     */
    public class RawDataAccessExample : IConsoleExample
    {
        public void PerformMeasurement()
        {
            using (var tagger = TT.createTimeTagger())
            {
                tagger.reset();

                Console.WriteLine("Enabling test signal on channel 1 and 2.");
                var  test_channels = new Int32[] { 1, 2 };
                tagger.setTestSignal(test_channels, true);

                // wait for the sync signal (important when replaying)
                tagger.sync();

                // create time tag stream limited to 1 million tags on the test channels
                TimeTagStream tag_stream = new TimeTagStream(tagger, 1000000, test_channels);

                // wait for a few time tags
                Thread.Sleep(500);

                Console.WriteLine("Retrieve the Time Tag stream on channel 1 and 2.");
                // getData empties the buffer, so a second call returns only tags that arrived
                // after it.
                var data = tag_stream.getData();

                long[] timestamps = data.getTimestamps();
                int[] channels = data.getChannels();

                Console.WriteLine($"Total number of time tags stored in buffer: {data.size}");

                Console.WriteLine("\nShowing the first 10 tags");
                // Assumes at least ten tags arrived in 500 ms; fewer would throw an index error.
                for (int i = 0; i < 10; i++)
                {
                    Console.WriteLine($"Time[ps]: {timestamps[i]}; Signal received on channel: {channels[i]};");
                }
                tag_stream.Dispose();
            }
        }
    }
}
