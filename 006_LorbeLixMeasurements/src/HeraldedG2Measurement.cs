/*
 * Computes a heralded g(2) curve for each three-channel group. Each group gets its own backend
 * HeraldedG2 object, built from that group's channels and the shared configuration. On each poll,
 * every group's g2 array is read against one common time axis, wrapped in a chart series and
 * passed to the fitting tracker. Export walks the same per-group data, puts the time index from
 * the first group in the leading column and writes one g2 column per group after it.
 */
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements;

public class HeraldedG2Measurement : MultiChannelGroupMeasurement<
    HeraldedG2Measurement.HeraldedG2Configuration,
    ElriVik.TimeTagger.HeraldedG2>
{
    public const string XTitle = "Time differences";
    public const string YTitle = "Heralded g(2)";

    protected override ElriVik.TimeTagger.HeraldedG2 InstantiateSingleBackendMeasurement(
        MeasurementChannelList channelGroup)
    {
        // The backend constructor takes exactly two stop channels and one start channel, so a
        // group of any other size fails here before anything is built.
        Checker.MustBe(channelGroup.Channels.Items.Count == 3);
        IReadOnlyList<MeasurementChannel> channels = channelGroup.Channels.Items;
        // Roles come from position: entries 0 and 1 become the stop channels, and entry 2
        // (labelled "Idler" by CreateChannelGroup) becomes the start channel.
        int stopChannel1 = channels[0].BackendChannelNumber;
        int stopChannel2 = channels[1].BackendChannelNumber;
        int startChannel = channels[2].BackendChannelNumber;

        return new ElriVik.TimeTagger.HeraldedG2(
            base.SyncedTimeTagger,
            stopChannel1,
            stopChannel2,
            startChannel,
            base.Configuration.CoincidenceWindow.Value,
            base.Configuration.BinWidth.Value,
            base.Configuration.NCounts.Value);
    }

    /// <summary>
    /// The x axis is read once and reused for every group, which works because every backend is
    /// built from the same bin width and bin count.
    /// </summary>
    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        (_, double[] xData) = GetTimestamps(bm => bm.getDataObject().getIndex());

        var data = new List<MeasurementData>();
        for (int i = 0; i < this.BackendMeasurements.Count; ++i)
        {
            var backendData = this.BackendMeasurements[i].getDataObject();
            double[] g2 = backendData.getG2();
            // Names are used only when there are several groups. A lone group gets null, so its
            // series falls back to YTitle and its export column gets the plain header.
            string? name = this.BackendMeasurements.Count > 1 ? MeasurementNames[i] : null;
            IDataSeries[] dataSeries =
            [
                new XyDataSeries<double, double>(xData, g2)
                {
                    SeriesName = name ?? YTitle
                }
            ];
            // Index i pairs BackendMeasurements with ChannelGroupsAtStart, so both lists must keep
            // the same order and length. The fit runs on the same xData and g2 arrays that the
            // chart shows.
            data.Add(new MeasurementData
            {
                BackendData = backendData,
                DataSeries = dataSeries,
                Name = name,
                GroupId = this.ChannelGroupsAtStart[i].Id,
                Fit = this.FittingTracker.Fit(this.ChannelGroupsAtStart[i], new DenseFitData<double>(xData, g2))
            });
        }

        return data;
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        // The time column is taken from the first group only, since all groups share one bin
        // layout.
        long[]? timestampsX = null;

        var columNames = new List<string>();
        var columns = new List<ExportColumnGroup>();
        foreach (var data in dataList)
        {
            if (data.BackendData is not ElriVik.TimeTagger.HeraldedG2Data backendData)
            {
                throw Checker.NewWrongPlaceException();
            }

            timestampsX ??= backendData.getIndex();
            var g2 = backendData.getG2();
            // A group named "A" gives the column "A (Heralded g(2))", while a single unnamed group
            // gives "Heralded g(2)".
            string name = data.Name is null ? YTitle : $"{data.Name} (Heralded g(2))";
            columNames.Add(name);
            columns.Add(g2);
        }

        // The time column is inserted at index 0 after the loop, so it always leads the table
        // ahead of the per-group g2 columns.
        columNames.Insert(0, "Time differences (ps)");
        columns.Insert(0, timestampsX!);
        Exporter.ExportTable(writer, columNames, [.. columns]);
    }

    public class HeraldedG2Configuration : Configuration
    {
        [Browsable(false)]
        [JsonIgnore]
        public override UnitOfMeasure YUnit => UnitOfMeasure.None;

        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                var options = base.Options;
                options = options with { IsAutosaveDataAvailable = true, IsAutosaveTimeTagsAvailable = true, IsFittingAvailable = true };
                return options;
            }
        }

        /// <summary>
        /// Three distinct channels match the count checked before the backend is built, and they
        /// stop one channel from serving as both start and stop.
        /// </summary>
        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with
        {
            CanAddChannelGroups = true,
            MinChannelCount = 3,
            RequireDistinctChannels = true
        };

        [DisplayName("Coincidence window")]
        [Display(Order = 100)]
        public NumericParameter<long> CoincidenceWindow { get; set; }

        [DisplayName("Bin width")]
        public NumericParameter<long> BinWidth { get; set; }

        [DisplayName("Number of bins")]
        public NumericParameter<int> NCounts { get; set; }

        public HeraldedG2Configuration()
        {
            this.Name = "Heralded g2";
            // Defaults are a 10,000 ps coincidence window, 100 ps bins and 1000 bins. Every
            // parameter has a lower bound of 1.
            this.CoincidenceWindow = new(10_000, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico
            };
            this.BinWidth = new(100, 1, 1000000000000000)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico
            };
            this.NCounts = new(1000, 1, int.MaxValue);

            // A new configuration starts with one three-channel group. More groups can be added
            // because CanAddChannelGroups is set.
            this.ChannelGroupsList = [CreateChannelGroup()];
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Heralded \u200A𝒈⁽²⁾";

        protected override MeasurementChannelList CreateChannelGroup()
        {
            return new MeasurementChannelList
            {
                ChannelsList =
                [
                    new MeasurementChannel("Channel 1", isRequired: true),
                    new MeasurementChannel("Channel 2", isRequired: true),
                    new MeasurementChannel("Idler", isRequired: true)
                ]
            };
        }

        /// <summary>
        /// The n0 format adds digit-group separators, so a window of 10000 prints as 10,000.
        /// </summary>
        public override string ToString()
        {
            return $"Name: {this.Name}, " +
                $"CoincidenceWindow: {this.CoincidenceWindow.Value:n0}, BinWidth: {this.BinWidth.Value:n0}, NCounts: {this.NCounts.Value:n0}";
        }
    }
}
