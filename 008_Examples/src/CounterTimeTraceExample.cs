/*
 * Records count-rate time traces for channels 1 and 2 and plots one line per channel.
 * PerformMeasurement fills Data, an array with one row per channel and one column per bin, along
 * with the bin index TimeStamps that both rows share. GetPlotModel must be called after it and
 * pairs column n of each row with TimeStamps[n].
 */
using System;
using System.Threading;
using ElriVik.TimeTagger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Examples
{
    public class CounterTimeTraceExample : IChartExample
    {
        public int[,] Data { get; set; }
        public Int64[] TimeStamps { get; set; }

        public void PerformMeasurement()
        {
            using (var tagger = TT.createTimeTagger())
            {
                tagger.reset();

                // Define the two channels
                Int32[] channels = { 1, 2 };

                // measurement parameters
                Int64 binwidth = 1000000000;
                Int32 n_bins = 1000;

                using (var counter = new Counter(tagger, channels, binwidth, n_bins))
                {
                    // Switch on test-signal on channel 1
                    tagger.setTestSignal(1, true);
                    // Channel 2 is enabled half a second after channel 1, so the two traces differ
                    // in when their counts begin.
                    Thread.Sleep(500);
                    tagger.setTestSignal(2, true);
                    Thread.Sleep(500);

                    // Retrieve data
                    Data = counter.getData();
                    TimeStamps = counter.getIndex();
                }
            }
        }

        public PlotModel GetPlotModel()
        {
            var retVal = new PlotModel();
            retVal.Axes.Add(new LinearAxis { Title = "Time [s]", Position = AxisPosition.Bottom });
            retVal.Axes.Add(new LinearAxis { Title = "Count-rate [MHz]", Position = AxisPosition.Left });
            var LineSeries = new LineSeries[Data.Rank];
            
            // Data.Rank is 2 for this two-dimensional array, which matches the two requested
            // channels, so one series is built per channel.
            for (int channel = 0; channel < Data.Rank; ++channel)
            {
                LineSeries[channel] = new LineSeries
                {
                    MarkerType = MarkerType.None,
                    Title = $"Channel {channel+1}",
                };
                
                for (int n = 0; n < Data.GetLength(1); ++n)
                {
                    // Dividing by 1e12 gives seconds, so a bin width of 1e9 is 1 ms per bin.
                    // Multiplying the counts by 0.001 then gives MHz, so 5000 counts in one bin
                    // plots as 5.
                    LineSeries[channel].Points.Add(new DataPoint(TimeStamps[n]/1e12, Data[channel, n] * 0.001));
                }

                retVal.Series.Add(LineSeries[channel]);
            }

            return retVal;
        }
    }
}
