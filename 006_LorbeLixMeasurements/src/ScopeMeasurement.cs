/*
 * Drives the backend scope: the first channel is the trigger and every later channel is traced.
 * Duration and max events are captured when the run starts, so each later plot reads traces with
 * the same window and event limit. Each backend trace becomes a step series with time in seconds
 * and the two logic levels drawn in their own horizontal lane, unless overlay mode puts all traces
 * in one lane. Export writes raw picosecond times and integer states as an x/y column pair per
 * trace.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class ScopeMeasurement
    : Measurement<ScopeMeasurement.ScopeConfiguration,
        global::ElriVik.TimeTagger.Scope>
{
    public const string XTitle = "Time";
    public const string YTitle = "Signal";
    public const string YTitleStacked = "Signal (overlay)";

    /// <summary>
    /// Snapshots taken in InstantiateBackendMeasurement and reused by every GetMeasurementData
    /// call, so editing the configuration during a run cannot change how traces are read.
    /// </summary>
    private long _durationAtStart;
    private int _maxEventsAtStart;

    protected override void InstantiateBackendMeasurement()
    {
        ScopeConfiguration configuration = Configuration;

        int trigger = configuration.SingleChannelGroup.Channels.Items[0].BackendChannelNumber;
        int[] traces = configuration.SingleChannelGroup.Channels.Items.Skip(1).Select(ch => ch.BackendChannelNumber)
            .ToArray();
        _durationAtStart = configuration.Duration.Value;
        _maxEventsAtStart = configuration.MaxEvents.Value;

        BackendMeasurements =
        [
            new global::ElriVik.TimeTagger.Scope(SyncedTimeTagger, traces, trigger, _durationAtStart,
                configuration.NTraces.Value,
                _maxEventsAtStart)
        ];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        Event[][] data = BackendMeasurements[0].getData();

        var dataSeries = new List<IDataSeries>();
        // The configuration asks for at least a trigger and one input, so a group of one or fewer
        // channels is treated as unreachable.
        if (MainChannelsAtStart!.Count <= 1)
        {
            Checker.ShouldNotBeHere();
        }
        else
        {
            // The number of traced inputs; the backend array is walked with the channel as i %
            // stackCount and the repeat as i / stackCount.
            int stackCount = MainChannelsAtStart.Count - 1;

            for (int i = 0; i < data.Length; i++)
            {
                (List<long> xData, List<State> yState) = data[i].getTrace(_durationAtStart, _maxEventsAtStart);

                // OverlayPlots is read live rather than snapshotted, so toggling it changes the
                // layout on the next refresh; otherwise repeats of one channel share that
                // channel's lane.
                int stackIndex = Configuration.OverlayPlots ? 0 : i % stackCount;

                // Backend times are picoseconds; dividing by 1e12 gives seconds, so 2,500,000 ps
                // plots at 2.5e-6 s.
                double[] xPs = xData.Select(t => t / 1e12).ToArray();
                // Low sits at lane + 1 and High at lane + 1.95, leaving a 0.05 gap between lanes;
                // lane 1 runs from 2 to 2.95. Any other state becomes NaN instead of a level.
                double[] y = yState.Select(s => s switch
                {
                    ElriVik.TimeTagger.State.Low => 0 + stackIndex + 1,
                    ElriVik.TimeTagger.State.High => 0.95 + stackIndex + 1,
                    _ => double.NaN
                }).ToArray();

                int channelIndex = i % stackCount;
                int instanceIndex = i / stackCount;
                string channelDescription = MainChannelsAtStart.GetChannelDescription(channelIndex + 1);
                // With 2 inputs and 3 traces, i = 3 gives channel 0 and instance 1, labelled
                // "<description> (2)"; the first instance gets no suffix.
                if (instanceIndex > 0)
                    channelDescription += " (" + (instanceIndex + 1) + ")";

                // An empty trace adds a null entry instead of being skipped, so list positions
                // stay aligned with the trace index.
                XyDataSeries<double, double>? xyDataSeries = xPs.Length == 0
                    ? null
                    : new XyDataSeries<double, double>(xPs, y) { SeriesName = channelDescription };
                dataSeries.Add(xyDataSeries!);
            }
        }

        return
        [
            new MeasurementData
            {
                // The raw event arrays are kept so export can write the unconverted picosecond
                // times and states.
                BackendData = data,
                GroupId = Configuration.SingleChannelGroup.Id,
                DataSeries = dataSeries
            }
        ];
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        var backendData = (Event[][])dataList[0].BackendData!;

        // Each trace takes two adjacent columns, x at 2i and y at 2i + 1.
        string[] headers = new string[backendData.Length * 2];
        long[][] data = new long[backendData.Length * 2][];
        for (int i = 0; i < backendData.Length; i++)
        {
            headers[i * 2] = "x (ps)";
            string channelDescription = MainChannelsAtStart!.GetChannelDescription(i % (MainChannelsAtStart.Count - 1) + 1);
            headers[i * 2 + 1] = "y: " + channelDescription;
            var xData = new long[backendData[i].Length];
            var yData = new long[backendData[i].Length];
            for (int j = 0; j < backendData[i].Length; j++)
            {
                // Times are exported in raw picoseconds, unlike the plot, which uses seconds.
                xData[j] = backendData[i][j].time;
                // The state is written as its integer enum value.
                yData[j] = (int)backendData[i][j].state;
            }

            data[i * 2 + 0] = xData;
            data[i * 2 + 1] = yData;
        }

        Exporter.ExportBackendData(writer, data, headers);
    }

    // ReSharper disable once MemberHidesStaticMemberInSuperclass
    public new class ScopeConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationOptions Options =>
            base.Options with
            {
                IsAutosaveTimeTagsAvailable = true
            };

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions =>
            base.ChannelOptions with
            {
                CanAddChannels = true,
                MinChannelCount = 2,
                ChannelLabelTemplate = "{0}: Input",
                OnlyPhysicalChannels = true
            };

        /// <summary>
        /// Values are in picoseconds, so 10,000,000 is 10 µs and the largest bound, 1e15, is 1000
        /// s.
        /// </summary>
        [DisplayName("Duration")]
        [Display(Order = 100)]
        public NumericParameter<long> Duration { get; set; }

        [DisplayName("Trace count")]
        public NumericParameter<int> NTraces { get; set; }

        [DisplayName("Max events")]
        public NumericParameter<int> MaxEvents { get; set; }

        private bool _overlayPlots;
        [DisplayName("Overlay plots")]
        [PresentationParameter]
        [Category("Display")]
        public bool OverlayPlots
        {
            get => _overlayPlots;
            // Raises a change notification only through NotifyPropertyChanged; as a presentation
            // parameter it affects only how existing data is drawn.
            set => NotifyPropertyChanged(ref _overlayPlots, value);
        }


        public ScopeConfiguration()
        {
            Duration = new NumericParameter<long>(10000000, 1, 1000000000000000)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico
            };
            NTraces = new NumericParameter<int>(1, 1, 100);
            MaxEvents = new NumericParameter<int>(1000, 1, 100000);

            var traceChannels = new List<MeasurementChannel>
            {
                new("Trigger channel", true)
            };

            ChannelGroupsList =
            [
                new MeasurementChannelList
                {
                    ChannelsList = traceChannels
                }
            ];
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string? DisplayTypeName => "Logic level time trace";

        public override string ToString()
        {
            // Uses the labels "BinWidth" and "NCounts" for the duration and trace count, formatted
            // with thousands separators.
            return $@"Name: {Name}, BinWidth: {Duration.Value:n0}, NCounts: {NTraces.Value:n0}";
        }
    }
}
