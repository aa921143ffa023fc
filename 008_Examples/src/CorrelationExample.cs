/*
 * Measures a cross-correlation between test signals on channels 1 and 2 and turns it into a line
 * chart. PerformMeasurement must run first. It fills Data and TimeStamps, which GetPlotModel then
 * reads position by position, so both arrays must have the same length. The tagger and the
 * correlation are created and disposed inside the measurement, and only the two arrays remain
 * afterwards.
 */
using System;
using System.Threading;
using ElriVik.TimeTagger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Examples
{
    public class CorrelationExample : IChartExample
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

                // Data and TimeStamps are read inside this using block, before the correlation is
                // disposed.
                using (var correlation = new Correlation(tagger, channel1, channel2, binWidth, n_bins))
                {
                    // generate test signals on two different channels
                    tagger.setTestSignal(1, true);
                    tagger.setTestSignal(2, true);

                    // wait for sync
                    tagger.sync();

                    // wait for signals to be recorded by TimeTagger
                    Thread.Sleep(1000);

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
                // Each index value is divided by 1000 for the nanosecond axis, so an entry of
                // 25000 plots at 25.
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
