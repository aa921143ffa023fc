/*
 * Runs a per-channel counting time trace on the synced time tagger and exports it as a table. The
 * nested configuration holds the bin width, the number of bins, a display-only normalization flag
 * and one channel group. InstantiateBackendMeasurement builds a single Counter from that group.
 * GetMeasurementData hands the Counter's data object on without chart series, and ExportMainData
 * later writes that object's index, normalized data and raw data side by side.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

#pragma warning disable CA1708 // Ignore check on case-insensitive types

namespace LorbeLix.Measurements;

/// <summary>Measurement for counting over time.</summary>
public sealed class CounterMeasurement : Measurement<CounterMeasurement.CounterConfiguration, Counter>
{
    public class CounterConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
        {
            // The with expression returns a changed copy, so only this measurement's channel
            // options allow adding channels and the base value is left untouched.
            get { return base.ChannelOptions with { CanAddChannels = true }; }
        }

        [DisplayName("Bin width")]
        [Display(Order = 100)]
        public NumericParameter<long> BinWidth { get; set; }

        [DisplayName("Number of bins")]
        public NumericParameter<int> NCounts { get; set; }

        private bool _normalized;

        [DisplayName("Normalized (counts/s)")]
        [PresentationParameter]
        [Category("Display")]
        public bool Normalized
        {
            get { return _normalized; }
            set { NotifyPropertyChanged(ref _normalized, value); }
        }

        public CounterConfiguration()
        {
            Name = "Counter time trace";
            // Bin width may range from 1 to long.MaxValue; its value is cast to long when the
            // backend Counter is created.
            BinWidth = new(10_000_000_000, 1, long.MaxValue) { Unit = UnitType.Nano, ExpectedUnitFactor = UnitFactor.Pico };
            // Allows from 1 to int.MaxValue bins, with 1,000 by default.
            NCounts = new(1_000, 1, int.MaxValue);
            Normalized = false;

            // Creates exactly one channel list, which is the single channel group
            // InstantiateBackendMeasurement reads its channels from.
            ChannelGroupsList = [new MeasurementChannelList()];
        }

        public override string ToString()
        {
            // The n0 format adds group separators and no decimals, so a bin width of 10000 prints
            // as 10,000 in the current culture.
            return $"Name: {Name}, BinWidth: {BinWidth.Value:n0}, NCounts: {NCounts.Value:n0}";
        }
    }

    public const string XTitle = "Time";
    public const string YTitle = "Counts per bin";
    public const string YTitleNormalized = "Count rate";

    protected override void InstantiateBackendMeasurement()
    {
        // Backend channel numbers keep the group's item order, which is the order the Counter
        // receives them in.
        var backendChannels = Configuration.SingleChannelGroup.Channels.Items
            .Select(ch => ch.BackendChannelNumber)
            .ToArray();
        var backendChannelMap = string.Join("\n",
            Configuration.SingleChannelGroup.Channels.Items.Select(ch => "  " + ch.ToDebugString()));
        _logger.LogDebug("new Counter(\n{channels})", backendChannelMap);

        BackendMeasurements = [new Counter(
            SyncedTimeTagger,
            backendChannels,
            (long)Configuration.BinWidth.Value,
            (long)Configuration.NCounts.Value
        )];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        // Only index 0 is read because InstantiateBackendMeasurement always creates exactly one
        // Counter.
        var dataObject = BackendMeasurements[0].getDataObject();
        return
        [
            new MeasurementData
            {
                BackendData = dataObject,
                DataSeries = new List<IDataSeries>(),
            }
        ];
    }

    protected override object? GetMonitorDataObjects() => null;

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        // Stops with an exception when the stored backend data is not CounterData rather than
        // exporting a table of the wrong shape.
        if (dataList[0].BackendData is not CounterData data)
        {
            throw Checker.NewWrongPlaceException();
        }

        var xAxis = new List<string>
        {
            "Time (ps)"
        };

        // Uses the channels captured at start, not the current configuration, so the header count
        // matches the data recorded during the run.
        var channelCount = MainChannelsAtStart.Count;

        // Header order must match the ExportTable arguments below: the index column, then one
        // normalized column per channel, then one raw column per channel; two channels give 1 + 2
        // + 2 = 5 headers.
        List<string> headers = [.. xAxis, .. GetHeadersForDataSeries("Count rate (counts/s)"), .. GetHeadersForDataSeries(YTitle)];
        // Local iterator that is read lazily when spread into the list above, yielding one header
        // per channel for the given axis title.
        IEnumerable<string> GetHeadersForDataSeries(string yAxis)
        {
            for (int k = 0; k < channelCount; ++k)
            {
                yield return $"{yAxis}, channel {MainChannelsAtStart.GetChannelDescription(k)}";
            }
        }
        Exporter.ExportTable(
            writer,
            headers,
            data.getIndex(),
            data.getDataNormalized(),
            data.getData());
    }
}
