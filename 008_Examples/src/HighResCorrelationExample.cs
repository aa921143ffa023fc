/*
 * Measures a cross-correlation between test signals on channels 1 and 2 on a fine grid and plots
 * it. PerformMeasurement fills Data and TimeStamps inside the using blocks. GetPlotModel reads
 * them afterwards and pairs each count with the index entry at the same position.
 */
using System;
using System.Threading;
using ElriVik.TimeTagger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Examples
{
    public class HighResCorrelationExample : IChartExample
    {
        public int[] Data { get; set; }
        public Int64[] TimeStamps { get; set; }

        public void PerformMeasurement()
        {
            using (var tagger = TT.createTimeTagger())
            {
                tagger.reset();

                // define correlation parameters
                Int32 channel1 = 1, channel2 = 2, binWidth = 10, n_bins = 400;

                // With 400 bins of width 10, the whole histogram spans 4000 index units, which
                // trades range for finer resolution.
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
                // Each index value is divided by 1000 before plotting, so an entry of -1500 lands
                // at -1.5.
                LineSeries.Points.Add(new DataPoint(TimeStamps[n] / 1000.0, (double)Data[n]));
            }

            var retVal = new PlotModel();
            retVal.Axes.Add(new LinearAxis { Title = "Time [ps]", Position = AxisPosition.Bottom });
            retVal.Axes.Add(new LinearAxis { Title = "Clicks", Position = AxisPosition.Left });
            retVal.Series.Add(LineSeries);
            return retVal;
        }
    }
}
