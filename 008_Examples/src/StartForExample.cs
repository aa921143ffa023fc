/*
 * Runs a cross-correlation between channels 1 and 2 for a fixed acquisition time rather than a
 * fixed sleep, then plots it. PerformMeasurement starts the timed run, polls until it stops and
 * then stores Data and TimeStamps. GetPlotModel must come after it and reads both arrays position
 * by position.
 */
using System;
using System.Threading;
using ElriVik.TimeTagger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Examples
{
    public class StartForExample : IChartExample
    {
        public int[] Data { get; set; }
        public Int64[] TimeStamps { get; set; }

        public void PerformMeasurement()
        {
            using (var tagger = TT.createTimeTagger())
            {
                tagger.reset();

                // define correlation parameters
                Int32 channel1 = 1, channel2 = 2, binWidth = 1000, n_bins = 3000;

                using (var correlation = new Correlation(tagger, channel1, channel2, binWidth, n_bins))
                {
                    // generate test signals on two different channels
                    tagger.setTestSignal(1, true);
                    tagger.setTestSignal(2, true);

                    // wait for sync
                    tagger.sync();
                    
                    // start measurement for 3 sec
                    correlation.startFor(3000000000000);

                    // wait for signals to be recorded
                    while (correlation.isRunning())
                    {
                        // The loop polls every 400 ms and prints the capture duration divided by
                        // 1e12 with four decimals, so 1200000000000 prints as 1.2000s. It exits
                        // once isRunning turns false, and only then is the data read.
                        Thread.Sleep(400);
                        Console.WriteLine($"Current Acquisition Time: {correlation.getCaptureDuration() / 1e12:f4}s");
                    }
                                      
                    // read the result of correlation
                    Data = correlation.getData();
                    TimeStamps = correlation.getIndex();

                }
            }
        }

        public PlotModel GetPlotModel()
        {
            var LineSeries = new LineSeries { Title = "Channel 1" };

            for (int n = 0; n < Data.Length; ++n)
            {
                // Index values are divided by 1000 for the nanosecond axis, so 250000 plots at
                // 250.
                LineSeries.Points.Add(new DataPoint(TimeStamps[n] / 1000.0, (double)Data[n]));
            }

            var retVal = new PlotModel();
            retVal.Axes.Add(new LinearAxis { Title = "Time [ns]", Position = AxisPosition.Bottom });
            retVal.Axes.Add(new LinearAxis { Title = "Clicks", Position = AxisPosition.Left });
            retVal.Series.Add(LineSeries);
            return retVal;
        }
    }
}
