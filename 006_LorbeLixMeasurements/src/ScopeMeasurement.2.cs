/*
 * Records logic-level time traces with a single backend Scope. The first channel is the trigger,
 * every other channel is an input, and the duration, trace count and event limit come from the
 * configuration. On each data fetch, traces are cut out using the duration and event limit
 * captured at start, converted to seconds and mapped to high or low levels. Each input is stacked
 * in its own band unless overlay is on. Export writes each trace's raw times and state values as
 * pairs of columns.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements
{
    public class ScopeMeasurement : Measurement<ScopeMeasurement.ScopeConfiguration, Scope>
    {
        public ScopeMeasurement()
        {
        }

        public const string XTitle = "Time";
        public const string YTitle = "Signal";
        public const string YTitleStacked = "Signal (overlay)";


        /// <summary>
        /// The channel list starts with only the trigger and more inputs can be added.
        /// ChannelOptions demands at least two channels, so at least one input always follows the
        /// trigger.
        /// </summary>
        public class ScopeConfiguration: Configuration
        {
            public ScopeConfiguration()
            {
                Name = "Logic level time trace";
                // Duration defaults to 10000000 within 1 to 1000000000000000. The trace count
                // allows 1 to 100, and max events allows 1 to 100000.
                Duration = new NumericParameter<long>(10000000, 1, 1000000000000000)
                {
                    Unit = UnitType.Time,
                    ExpectedUnitFactor = UnitFactor.Micro
                };
                NTraces = new NumericParameter<int>(1, 1, 100);
                MaxEvents = new NumericParameter<int>(1000, 1, 100000);

                var ch = new List<MeasurementChannel>
                {
                    new("Trigger channel", true),
                };

                ChannelGroupsList =
                [
                    new MeasurementChannelList
                    {
                        ChannelsList = ch
                    }
                ];
            }

            private bool _overlayPlots;

            [JsonIgnore]
            public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with
            {
                CanAddChannels = true,
                MinChannelCount = 2,
                ChannelLabelTemplate = "{0}: Input",
                OnlyPhysicalChannels = true
            };

            [DisplayName("Duration")]
            [System.ComponentModel.DataAnnotations.Display(Order = 100)]
            public NumericParameter<long> Duration { get; set; }
            [DisplayName("Trace count")]
            public NumericParameter<int> NTraces { get; set; }
            [DisplayName("Max events")]
            public NumericParameter<int> MaxEvents { get; set; }

            [DisplayName("Overlay plots")]
            [PresentationParameter]
            [System.ComponentModel.Category("Display")]
            public bool OverlayPlots
            {
                get => _overlayPlots;
                // The overlay flag is read again on every GetMeasurementData call, so toggling it
                // restacks the next plot without rebuilding the backend.
                set => NotifyPropertyChanged(ref _overlayPlots, value);
            }

            public override string ToString()
            {
                return $"Name: {Name}, BinWidth: {Duration.Value:n0}, NCounts: {NTraces.Value:n0}";
            }
        }

        /// <summary>
        /// Duration and max events are snapshotted when the backend is built. Later edits to the
        /// configuration therefore cannot change how traces from the running backend are cut out in
        /// GetMeasurementData.
        /// </summary>
        private long _durationAtStart;
        private int _maxEventsAtStart;

        protected override void InstantiateBackendMeasurement()
        {
            var config = Configuration;
            // Item 0 of the single group is the trigger. Every later item becomes a data channel
            // in list order, which is the order used below to map traces back to channels.
            var trigCh = config.SingleChannelGroup.Channels.Items[0].BackendChannelNumber;
            int[] dataCh = config.SingleChannelGroup.Channels.Items.Skip(1).Select(ch => ch.BackendChannelNumber).ToArray();
            _durationAtStart = config.Duration.Value;
            _maxEventsAtStart = config.MaxEvents.Value;

            BackendMeasurements =
            [
                new Scope(SyncedTimeTagger, dataCh, trigCh, _durationAtStart, config.NTraces.Value, _maxEventsAtStart)
            ];
        }

        protected override IReadOnlyList<MeasurementData> GetMeasurementData()
        {
            var traces = BackendMeasurements[0].getData();

            // scope returns a large nChannel x maxEvents block of events. Extract the actual traces:
            var dataSeries = new List<IDataSeries>();
            if (MainChannelsAtStart.Count <= 1)
            {
                // A trigger with no inputs leaves nothing to plot. ChannelOptions rules this out,
                // so the case is reported as unreachable.
                Checker.ShouldNotBeHere();
            }
            else
            {
                var nChannels = MainChannelsAtStart.Count - 1;
                for (var iTrace = 0; iTrace < traces.Length; iTrace++)
                {
                    // Traces cycle through the inputs. With two inputs, trace 3 belongs to input 1
                    // (3 % 2) and is that channel's second trace (3 / 2 = 1), so it gets the
                    // suffix " (2)". Unless overlaid, it is drawn in band 1, with Low at 2 and
                    // High at 2.95.
                    var (t, s) = traces[iTrace].getTrace(_durationAtStart, _maxEventsAtStart);

                    var stackIndex = Configuration.OverlayPlots ? 0 : iTrace % nChannels;

                    // Times are divided by 1e12, turning the picosecond values labelled in the
                    // export into seconds. Any state other than High or Low becomes NaN.
                    var xData = t.Select(v => v / 1e12).ToArray();
                    var yData = s.Select(s => s switch
                    {
                        State.High => 0.95 + stackIndex + 1,
                        State.Low => 0 + stackIndex + 1,
                        _ => double.NaN
                    }).ToArray();

                    var iCh = iTrace % nChannels;
                    var nTrace = iTrace / nChannels;
                    var name = MainChannelsAtStart.GetChannelDescription(iCh + 1);
                    if (nTrace > 0)
                    {
                        name += $" ({nTrace + 1})";
                    }

                    // A trace with no events adds null instead of being skipped, so the series
                    // list keeps one slot per trace.
                    dataSeries.Add(xData.Length == 0 ? null : new XyDataSeries<double, double>(xData, yData) {SeriesName = name});
                }
            }

            return
            [
                new MeasurementData
                {
                    BackendData = traces,
                    DataSeries = dataSeries
                }
            ];
        }

        protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
        {
            // Export writes the raw event arrays, not the plotted series. Each trace becomes a
            // time column and a state column, with the state stored as its enum integer value.
            var traces = (Event[][]) dataList[0].BackendData;
            var exportNames = new string[traces.Length * 2];
            var exportData = new long[traces.Length * 2][];

            for (var iCh = 0; iCh < traces.Length; iCh++)
            {
                exportNames[iCh * 2] = "x (ps)";
                // Maps the trace index to its channel as iTrace % nChannels, offset past the trigger.
                var chName = MainChannelsAtStart.GetChannelDescription(iCh % (MainChannelsAtStart.Count - 1) + 1);
                exportNames[iCh * 2 + 1] = "y: " + chName;


                var tArray = new long[traces[iCh].Length];
                var eArray = new long[traces[iCh].Length];

                for (var iEntry = 0; iEntry < traces[iCh].Length; iEntry++)
                {
                    tArray[iEntry] = traces[iCh][iEntry].time;
                    eArray[iEntry] = (int)traces[iCh][iEntry].state;
                }

                exportData[iCh * 2] = tArray;
                exportData[iCh * 2 + 1] = eArray;
            }

            Exporter.ExportBackendData(writer, exportData, exportNames);
        }
    }
}
