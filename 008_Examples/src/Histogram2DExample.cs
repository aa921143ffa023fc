using System;
using System.Linq;
using System.Threading;
using ElriVik.TimeTagger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;


namespace Examples
{
    /// <summary>
    /// Measures channels 2 and 3 against channel 1, shifts their delays so the peaks land at fixed
    /// offsets, then builds a two-dimensional start-stop histogram.
    /// </summary>
    public class Histogram2DExample : IChartExample
    {
        public Int32[] DataCh1 { get; set; }
        public Int64[] TimeStampsCh1 { get; set; }
        public Int32[] DataCh2 { get; set; }
        public Int64[] TimeStampsCh2 { get; set; }
        public Int32[,] DataHist { get; set; }
        public Int64[] TimeStampsHist1 { get; set; }
        public Int64[] TimeStampsHist2 { get; set; }

        public void PerformMeasurement()
        {
            using (var tagger = TT.createTimeTagger())
            {
                tagger.reset();

                // Generate test signals on channels 1, 2 and 3
                tagger.setTestSignal(new Int32[] { 1, 2, 3 }, true);

                // wait for sync
                tagger.sync();

                // define correlation parameters
                Int32 channel1 = 2, channel2 = 1, binWidth = 10, n_bins = 10000;
                // 10000 bins of 10 ps cover 100 ns, wide enough to find the test-signal peak
                // between the channels.
                Correlation cross_correlation_ch1 =  new Correlation(tagger, channel1, channel2, binWidth, n_bins);

                // define correlation parameters
                Int32 channel1ch2 = 3, channel2ch2 = 1, binWidth2 = 10, n_bins2 = 10000;
                Correlation cross_correlation_ch2 = new Correlation(tagger, channel1ch2, channel2ch2, binWidth2, n_bins2);

                // Wait for signals to be recorded by TimeTagger
                Thread.Sleep(1000);


                // Read the result of cross correlation measurement on channels 1 and 2
                DataCh1 = cross_correlation_ch1.getData();
                TimeStampsCh1 = cross_correlation_ch1.getIndex();

                // Calculate the time-delay corresponding to peak maximum. This analysis is done as the test signal is not symmetric around 0
                int idx2 = (DataCh1.ToList()).IndexOf(DataCh1.Max());
                Int64 max_peak2 = TimeStampsCh1[idx2];

                // Read the result of cross correlation measurement on channels 1 and 3
                DataCh2 = cross_correlation_ch2.getData();
                TimeStampsCh2 = cross_correlation_ch2.getIndex();
                cross_correlation_ch1.Dispose();
                cross_correlation_ch2.Dispose();

                // Calculate the time-delay corresponding to peak maximum. This analysis is done as the test signal is not symmetric around 0
                int idx3 = (DataCh2.ToList()).IndexOf(DataCh2.Max());
                Int64 max_peak3 = TimeStampsCh2[idx3];

                // Round peaks in order to create nicer looking 2D histogram
                double delayCh2 = -max_peak2 + Math.Round((double)(200));
                double delayCh3 = -max_peak3 + Math.Round((double)(150));

                // Delays must be set before the histogram is created so it only sees the shifted
                // tags.
                tagger.setInputDelay(2, (Int64)delayCh2);
                tagger.setInputDelay(3, (Int64)delayCh3);

                // wait for signals to be recorded by TimeTagger
                tagger.sync();

                // The return values of a Histogram2D are DataHist, TimeStampsHist1, TimeStampsHist2
                // The Histogram2D function is defines as Histogram2D(this TimeTagger tagger, Int32 channel_1, Int32 channel_2, Int32 channel_3, Int64 binwidth_1 = 1, Int64 binwidth_2 = 1, Int32 n_bins_1 = 100, Int32 n_bins_2 = 100)
                Histogram2D hist = new Histogram2D(tagger, 1, 2, 3, 1, 1, 400, 300);

                // Wait for events to be recorded by TimeTagger
                Thread.Sleep(2000);

                // Retrieve the histogram data
                DataHist = hist.getData();

                // Retrieve the time stamps
                TimeStampsHist1 = hist.getIndex_1();
                TimeStampsHist2 = hist.getIndex_2();
                hist.Dispose();
            }
        }

        public PlotModel GetPlotModel()
        {
            var retVal = new PlotModel();
            retVal.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = TimeStampsHist1.Min(), Maximum = TimeStampsHist1.Max(), Title = "T1 [ps]" });
            retVal.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Minimum = TimeStampsHist2.Min(), Maximum = TimeStampsHist2.Max(), Title = "T2 [ps]" });
            // The colour axis maps count values to the heat map palette.
            retVal.Axes.Add(new LinearColorAxis {Position = AxisPosition.Right, Palette = OxyPalettes.Hot64 });

            var xy_histogram = new HeatMapSeries 
            { 
                X0 = TimeStampsHist1.Min(),
                X1 = TimeStampsHist1.Max(),
                Y0 = TimeStampsHist2.Min(),
                Y1 = TimeStampsHist2.Max(),
                Interpolate = true,
                RenderMethod = HeatMapRenderMethod.Bitmap,
                Data = new double[DataHist.GetLength(0), DataHist.GetLength(1)]
            };

            // Copying converts the integer counts into the double array the heat map requires.
            for (int n = 0; n < DataHist.GetLength(0); ++n)
            {
                for (int m = 0; m < DataHist.GetLength(1); ++m)
                {
                    xy_histogram.Data[n,m] = DataHist[n,m]; 
                }
            }

            retVal.Series.Add(xy_histogram);
            return retVal;
        }
    }
}
