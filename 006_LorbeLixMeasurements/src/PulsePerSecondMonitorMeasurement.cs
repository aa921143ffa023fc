/*
 * Wraps the backend pulse-per-second monitor: the first channel of the single channel group is the
 * reference, and every later channel is a signal compared against it. After a run, the backend
 * data object is read once. Each signal channel becomes one chart series, with the backend indices
 * on x and that channel's offset column on y. The same object is kept so export can write indices,
 * UTC dates, status, reference offsets and all signal columns as one table. The nested
 * configuration starts with one reference channel, asks for at least two distinct channels, and
 * lets more signal channels be added.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class PulsePerSecondMonitorMeasurement
    : Measurement<PulsePerSecondMonitorMeasurement.PulsePerSecondMonitorConfiguration,
        global::ElriVik.TimeTagger.PulsePerSecondMonitor>
{
    public const string XTitle = "Time (s)";
    public const string YTitle = "Signal offsets (s)";

    protected override void InstantiateBackendMeasurement()
    {
        // Channel order carries meaning: index 0 is the reference, and the remaining channels keep
        // their list order, which is also the column order of the signal offsets matrix read
        // later.
        int referenceChannel = Configuration.SingleChannelGroup.Channels.Items[0].BackendChannelNumber;
        int[] signalChannels = Configuration.SingleChannelGroup.Channels.Items.Skip(1)
            .Select(ch => ch.BackendChannelNumber).ToArray();
        BackendMeasurements = [new global::ElriVik.TimeTagger.PulsePerSecondMonitor(SyncedTimeTagger,
            referenceChannel, signalChannels)];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        PulsePerSecondData backendData = BackendMeasurements[0].getDataObject();

        long[] indices = backendData.getIndices();
        double[,] signalOffsets = backendData.getSignalOffsets();

        var dataSeries = new List<IDataSeries>();
        // Before any pulse has been recorded no series is built, but a MeasurementData entry is
        // still returned with the backend object and an empty series list.
        if (indices.Length > 0)
        {
            // Column i of the offsets matrix belongs to channel i + 1, because channel 0 is the
            // reference; for channels [ref, A, B], column 0 is labelled with A's description and
            // column 1 with B's.
            for (int i = 0; i < signalOffsets.GetLength(1); i++)
            {
                var xyDataSeries = new XyDataSeries<long, double>(indices, signalOffsets.GetColumn(i))
                {
                    SeriesName = MainChannelsAtStart.GetChannelDescription(i + 1)
                };
                dataSeries.Add(xyDataSeries);
            }
        }

        return
        [
            new MeasurementData
            {
                // The backend object is stored as well as the series, because export needs the UTC
                // dates, status and reference offsets, which are never plotted.
                BackendData = backendData,
                GroupId = Configuration.SingleChannelGroup.Id,
                DataSeries = dataSeries
            }
        ];
    }

    protected override object? GetMonitorDataObjects() => null;

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        List<string> headers =
        [
            "Indices",
            "UTC",
            "Status",
            "Reference offsets"
        ];

        // Starting at 1 skips the reference, which already has its own header, so there is one
        // "Signal offsets" header for each signal channel.
        for (int i = 1; i < MainChannelsAtStart!.Count; i++)
            headers.Add("Signal offsets, channel " + MainChannelsAtStart.GetChannelDescription(i));

        var backendData = (PulsePerSecondData)dataList[0].BackendData!;

        ExportMainData(writer, headers, backendData.getIndices(), backendData.getUtcDates(), backendData.getStatus(),
            backendData.getReferenceOffsets(), backendData.getSignalOffsets());
    }

    /// <summary>
    /// Takes raw arrays rather than a backend object; the override above unpacks PulsePerSecondData
    /// and passes its arrays here.
    /// </summary>
    internal static void ExportMainData(InvariantStreamWriter writer, IList<string> headers, long[] indices,
        string[] utcDates, bool[] status, double[] referenceOffsets, double[,] signalOffsets)
    {
        // "F12" writes twelve decimal places, so offsets in seconds keep picosecond resolution;
        // the offsets matrix is passed transposed.
        Exporter.ExportTable(writer, headers, indices, utcDates, status, (referenceOffsets, "F12"),
            (signalOffsets.GetTransposed(), "F12"));
    }

    // ReSharper disable once MemberHidesStaticMemberInSuperclass
    public new class PulsePerSecondMonitorConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationOptions Options =>
            base.Options with
            {
                ShowReferenceClockUi = true,
                IsAutosaveTimeTagsAvailable = true,
                IsAutosaveDataAvailable = true
            };

        /// <summary>
        /// The added channels get the signal label, while the preset first channel keeps its
        /// reference name; distinct channels are required so no signal channel duplicates another
        /// channel.
        /// </summary>
        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions =>
            base.ChannelOptions with
            {
                CanAddChannels = true,
                MinChannelCount = 2,
                ChannelLabelTemplate = "{0}: Signal channel",
                RequireDistinctChannels = true
            };

        /// <summary>
        /// Seeds only the reference channel; signal channels are added by the user up to the
        /// two-channel minimum and beyond.
        /// </summary>
        public PulsePerSecondMonitorConfiguration()
        {
            var referenceChannels = new List<MeasurementChannel>
            {
                new("Reference channel", true)
            };

            ChannelGroupsList =
            [
                new MeasurementChannelList
                {
                    ChannelsList = referenceChannels
                }
            ];
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string? DisplayTypeName => "Pulse per second monitor";

        public override string ToString()
        {
            return $"Name: {Name}";
        }
    }
}
