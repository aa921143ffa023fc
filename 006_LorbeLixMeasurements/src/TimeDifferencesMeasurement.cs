/*
 * Wraps one backend TimeDifferences measurement that yields an array of histograms and turns its
 * output into a heatmap for charting and a text export. InstantiateBackendMeasurement builds that
 * single backend object from the configuration's channels and numeric parameters. It must run
 * before GetMeasurementData, which reads element 0. GetMeasurementData keeps the heatmap in a
 * field and packs the raw index and counts as BackendData. ExportMainData casts that pair back and
 * writes a header followed by the counts.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries;
using SciChart.Data.Model;
using LorbeLix.Measurements.Base;
using TimeTagger = ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class TimeDifferencesMeasurement : Measurement<TimeDifferencesMeasurement.TimeDifferencesConfiguration, TimeTagger.TimeDifferences>
{
    public const string XTitle = "Time differences";
    public const string YTitle = "Histogram #";

    /// <summary>
    /// Replaced on every GetMeasurementData call and null until the first one.
    /// </summary>
    private UniformHeatmapDataSeries<double, double, int>? _lastHeatmapDataSeries;

    protected override void InstantiateBackendMeasurement()
    {
        // Arguments are positional: click, start, next and sync channels, then bin width, bin
        // count and histogram count.
        BackendMeasurements =
        [
            new TimeTagger.TimeDifferences(SyncedTimeTagger,
                Configuration.ClickChannel.BackendChannelNumber,
                Configuration.StartChannel.BackendChannelNumber,
                Configuration.NextChannel.BackendChannelNumber,
                Configuration.SyncChannel.BackendChannelNumber, Configuration.BinWidth.Value,
                Configuration.NCounts.Value,
                Configuration.NHistograms.Value)
        ];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        var index = BackendMeasurements[0].getIndex();
        var histograms = Enumerable.Range(0, Configuration.NHistograms.Value).Select(i => (long)i).ToArray();
        var data = BackendMeasurements[0].getData();
        // The x axis starts at the smallest index and steps by the bin width, both times 1e-12 as
        // picoseconds to seconds, so a bin width of 100 gives a step of 1e-10. The y axis starts
        // at 0 with step 1, one row per histogram.
        _lastHeatmapDataSeries = new UniformHeatmapDataSeries<double, double, int>(data,
            index.Min() * 1e-12, Configuration.BinWidth.Value * 1e-12, 0, 1);
        IDataSeries[] dataSeries =
        [
            _lastHeatmapDataSeries
        ];
        return
        [
            new()
            {
                // ExportMainData casts this back to (long[], int[,]), so changing the tuple's
                // shape breaks the export.
                BackendData = (index, data),
                DataSeries = dataSeries,
                GroupId = Configuration.SingleChannelGroup.Id
            }
        ];
    }

    protected override void ExportMainData(Foundation.InvariantStreamWriter writer,
        IReadOnlyList<MeasurementData> dataList)
    {
        // Only the first entry is read, matching the single entry GetMeasurementData returns.
        var data = ((long[], int[,]))dataList[0].BackendData;
        writer.WriteLine($"# Bin width (ps): {Configuration.BinWidth.Value}");
        writer.WriteLine($"# Number of bins: {Configuration.NCounts.Value}");
        writer.WriteLine($"# Number of histograms: {Configuration.NHistograms.Value}");
        writer.WriteLine();
        // Only the count matrix is written; the index array is not exported.
        Exporter.ExportBackendData(writer, data.Item2);
    }

    public class TimeDifferencesConfiguration : Configuration
    {
        public override string DisplayTypeName => "Array of histograms";

        public TimeDifferencesConfiguration()
        {
            Name = "Array of histograms";
            // Defaults to 100, allowed from 1 to long.MaxValue, and is expected in picoseconds,
            // matching the 1e-12 axis factor.
            BinWidth = new(100, 1, long.MaxValue)
            {
                Unit = Primitives.UnitType.Time,
                ExpectedUnitFactor = Primitives.UnitFactor.Pico
            };
            NCounts = new(1_000, 1, int.MaxValue);
            NHistograms = new(1_000, 1, int.MaxValue);
            // Only the click channel must be used. List position fixes which accessor below reads
            // each channel.
            List<MeasurementChannel> channelList =
            [
                new("Click Channel", true),
                new("Start Channel", true) { CanBeUnused = true },
                new("Next Channel", true) { CanBeUnused = true },
                new("Sync Channel", true) { CanBeUnused = true }
            ];

            ChannelGroupsList =
            [
                new MeasurementChannelList()
                {
                    ChannelsList = channelList
                }
            ];
        }

        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                var opts = base.Options;
                // Copies the base options with autosave made available.
                opts = opts with { IsAutosaveDataAvailable = true };
                return opts;
            }
        }

        /// <summary>
        /// Requires four channels so the accessors' indices 0 to 3 are expected to exist.
        /// </summary>
        [JsonIgnore] public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with
        {
            MinChannelCount = 4
        };

        [JsonIgnore]
        [Browsable(false)]
        public MeasurementChannel ClickChannel => ChannelGroups.Items[0].Channels.Items[0];

        [JsonIgnore]
        [Browsable(false)]
        public MeasurementChannel StartChannel => ChannelGroups.Items[0].Channels.Items[1];

        [JsonIgnore]
        [Browsable(false)]
        public MeasurementChannel NextChannel => ChannelGroups.Items[0].Channels.Items[2];

        [JsonIgnore]
        [Browsable(false)]
        public MeasurementChannel SyncChannel => ChannelGroups.Items[0].Channels.Items[3];

        [DisplayName("Bin width")]
        [Display(Order = 100)]
        public NumericParameter<long> BinWidth { get; set; }

        [DisplayName("Number of bins")] public NumericParameter<int> NCounts { get; set; }

        [DisplayName("Number of histograms")] public NumericParameter<int> NHistograms { get; set; }

        /// <summary>
        /// The n0 format adds group separators, for example 1000 shows as 1,000 under an en-US
        /// culture.
        /// </summary>
        public override string ToString()
        {
            return
                $"Name: {Name}, BinWidth: {BinWidth.Value:n0}, NCounts: {NCounts.Value:n0}, NHistograms: {NHistograms.Value:n0}";
        }
    }
}
