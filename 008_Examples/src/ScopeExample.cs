/*
 * Captures a logic-level trace of channel 1, triggered on channel 2, and plots it as a square
 * wave. PerformMeasurement converts the first event list returned by the scope into paired points
 * in Data and TimeStamps. GetPlotModel then plots those points against time in microseconds. If
 * the scope returns no event lists, both arrays are empty and the chart has no points.
 */
using System;
using System.Threading;
using ElriVik.TimeTagger;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Examples
{
    public class ScopeExample : IChartExample
    {
        public int[] Data { get; set; }
        public Int64[] TimeStamps { get; set; }

        public void PerformMeasurement()
        {
            using (var tagger = TT.createTimeTagger())
            {
                tagger.reset();

                Int32[] signalChannel = { 1 };
                Int32 triggerChannel = 2;
                Int64 captureDuration = 10000000;
                Int32 maxCounts = 1;
                Int64 triggerLevel = 1000;

                // generate tagging events on input channels 1
                tagger.setTestSignal(signalChannel, true);
                tagger.setTestSignal(2, true);

                // Create measurement
                using (var scope = new Scope(tagger, signalChannel, triggerChannel, captureDuration, maxCounts, triggerLevel))
                {
                    // wait for sync
                    tagger.sync();

                    // wait for events to be recorded by TimeTagger
                    Thread.Sleep(1000);

                    // Retrieve the voltage trace
                    Event[][] data = scope.getData();

                    // Each event becomes two points, so both arrays are twice the length of the
                    // first event list, or empty when no list came back. When the guard below
                    // fails, they keep their default zeros.
                    Data = new Int32[data.Length != 0 ? data[0].Length * 2 : 0];
                    TimeStamps = new Int64[data.Length != 0 ? data[0].Length * 2 : 0];

                    // fill the trace only if the triggerLevel was hit
                    if (data.Length != 0 && data[0].Length != 0 && data[0][0].state != State.UNKNOWN)
                    {
                        // Both points of an event share its time. The first point is 1 if the
                        // state is LOW and the second is 1 if it is HIGH, so a HIGH event at t
                        // gives (t,0) then (t,1), a vertical rising edge.
                        for (int n = 0; n < data[0].Length; ++n)
                        {
                            TimeStamps[n * 2] = data[0][n].time;
                            Data[n * 2] = Convert.ToInt32(data[0][n].state == State.LOW);

                            TimeStamps[n * 2 + 1] = data[0][n].time;
                            Data[n * 2 + 1] = Convert.ToInt32(data[0][n].state == State.HIGH);
                        }
                    }
                }
            }
        }

        public PlotModel GetPlotModel()
        {
            var retVal = new PlotModel();
            retVal.Axes.Add(new LinearAxis { Title = "Time [us]", Position = AxisPosition.Bottom });
            retVal.Axes.Add(new LinearAxis { Title = "Signal", Position = AxisPosition.Left });
            
            var LineSeries = new LineSeries { Title = "Channel 1" };

            for (int n = 0; n < Data.Length; ++n)
            {
                // Times are divided by 1e6 for the microsecond axis, so 2,000,000 plots at 2.
                LineSeries.Points.Add(new DataPoint(TimeStamps[n] / 1e6, (double)Data[n]));
            }
            retVal.Series.Add(LineSeries);
            return retVal;
        }
    }
}
