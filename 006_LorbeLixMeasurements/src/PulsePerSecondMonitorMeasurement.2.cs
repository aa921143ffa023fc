/*
 * Runs a backend PulsePerSecondMonitor with the first channel of the group as the reference and
 * the rest as signal channels. It then turns the backend data into one plotted series per signal
 * channel and exports it as a table. Series and column names come from MainChannelsAtStart, whose
 * index 0 is the reference, so signal column i takes the description at index i + 1.
 */
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class PulsePerSecondMonitorMeasurement : Measurement<
    PulsePerSecondMonitorMeasurement.PulsePerSecondMonitorConfiguration,
    PulsePerSecondMonitor>
{
    public const string XTitle = "Time";
    public const string YTitle = "Signal offsets";

    protected override void InstantiateBackendMeasurement()
    {
        int referenceChannel = Configuration.SingleChannelGroup.Channels.Items[0].BackendChannelNumber;
        // Every channel after the first becomes a signal channel; a MinChannelCount of 2 ensures
        // there is at least one.
        int[] signalChannels = Configuration.SingleChannelGroup.Channels.Items.Skip(1)
            .Select(ch => ch.BackendChannelNumber)
            .ToArray();

        BackendMeasurements =
        [
            new(SyncedTimeTagger, referenceChannel, signalChannels)
        ];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        PulsePerSecondData backendData = BackendMeasurements[0].getDataObject();

        long[] indices = backendData.getIndices();
        // Holds one column per signal channel and one row per index.
        double[,] signalOffsets = backendData.getSignalOffsets();

        List<IDataSeries> xyDataSeriesList = [];
        // With no indices yet, no series is built and the data holds an empty list. Otherwise
        // column i is plotted against the indices and named after channel i + 1, skipping the
        // reference at 0.
        if (indices.Length != 0)
            for (int i = 0; i < signalOffsets.GetLength(1); i++)
            {
                XyDataSeries<long, double> signalOffsetsSeries = new(indices, signalOffsets.GetColumn(i))
                {
                    SeriesName = MainChannelsAtStart.GetChannelDescription(i + 1)
                };

                xyDataSeriesList.Add(signalOffsetsSeries);
            }

        MeasurementData measurementData = new()
        {
            BackendData = backendData,
            DataSeries = xyDataSeriesList
        };

        return [measurementData];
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

        // Starts at 1 because channel 0 is the reference, whose offsets already have the fixed
        // "Reference offsets" column. With three channels, this adds two signal columns.
        for (int i = 1; i < MainChannelsAtStart.Count; i++)
            headers.Add("Signal offsets, channel " + MainChannelsAtStart.GetChannelDescription(i));

        PulsePerSecondData data = (PulsePerSecondData)dataList[0].BackendData;

        ExportMainData(writer, headers,
            data.getIndices(),
            data.getUtcDates(),
            data.getStatus(),
            data.getReferenceOffsets(),
            data.getSignalOffsets());
    }

    internal static void ExportMainData(InvariantStreamWriter writer,
        IList<string> headers,
        long[] indices,
        string[] utcDates,
        bool[] status,
        double[] referenceOffsets,
        double[,] signalOffsets)
    {
        // Reference and signal offsets are written with 12 decimal places, and the signal matrix
        // is passed transposed.
        Exporter.ExportTable(writer, headers, indices, utcDates, status, (referenceOffsets, "F12"),
            (signalOffsets.GetTransposed(), "F12"));
    }

    public class PulsePerSecondMonitorConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationOptions Options
            => base.Options with { ShowReferenceClockUi = true };

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
            => base.ChannelOptions with
            {
                CanAddChannels = true, MinChannelCount = 2, ChannelLabelTemplate = "{0}: " + "Signal channel"
            };

        public PulsePerSecondMonitorConfiguration()
        {
            Name = "Pulse per second monitor";
            List<MeasurementChannel> channelsList =
            [
                new("Reference channel", true), 
            ];

            ChannelGroupsList =
            [
                new MeasurementChannelList
                {
                    ChannelsList = channelsList
                }
            ];
        }

        public override string ToString() => "Name: " + Name;
    }
}
