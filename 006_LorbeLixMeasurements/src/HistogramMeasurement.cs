/*
 * Builds one linear-bin time-difference histogram per channel group, with a fixed bin width and
 * bin count, and turns each into a chart series, a fit and an exported column. A group can hide
 * its peak at time zero. The hidden first bin is zeroed only in a copy that feeds the chart and
 * fit, while the raw counts stay in BackendData for export. The export writes one time column in
 * picoseconds, then one count column per group.
 */
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements;

/// <summary>
/// Linear histogram measurement for the Time Tagger.
/// </summary>
public class HistogramMeasurement() : MultiChannelGroupMeasurement<HistogramMeasurement.HistogramConfiguration, Histogram>
{
    #region Properties & Fields

    public const string XTitle = "Time differences";
    public const string YTitle = "Counts per bin";

    #endregion

    #region Backend measurement instantiation

    protected override Histogram InstantiateSingleBackendMeasurement(MeasurementChannelList channelGroup)
    {
        int channelStart = channelGroup.Channels.Items[0].BackendChannelNumber;
        int channelStop = channelGroup.Channels.Items[1].BackendChannelNumber;
        // Bin width in picoseconds and bin count go straight to the backend. The click channel
        // number is passed before the start channel number.
        return new Histogram(SyncedTimeTagger, channelStop, channelStart, Configuration.BinWidth.Value, Configuration.NCounts.Value);
    }

    #endregion

    #region Measurement lifecycle

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        // timestamps are kept for the export, and dataPoints become the x values for the chart and
        // the fit.
        var (timestamps, dataPoints) = GetTimestamps(bm => bm.getIndex());

        var dataList = new List<MeasurementData>();
        for (int i = 0; i < BackendMeasurements.Count; i++)
        {
            var bm = BackendMeasurements[i];
            // Hiding is set per channel group, by the same index as the backend measurements.
            bool peakAtT0Hidden = HidePeakAtT0[i];
            var backendData = bm.getData();
            int[] yData = backendData;
            if (peakAtT0Hidden)
            {
                // Zeroing the first bin assumes it starts at time 0, which this check expects.
                Checker.ShouldBe(timestamps[0] == 0);
                // Copies before zeroing so backendData keeps the real count. Without hiding, yData
                // and backendData are the same array.
                yData = [.. backendData];
                yData[0] = 0;
            }
            var name = BackendMeasurements.Count > 1 ? MeasurementNames[i] : null;
            IDataSeries dataSeries = new XyDataSeries<double, int>(dataPoints, yData) { SeriesName = name };
            dataList.Add(new MeasurementData
            {
                BackendData = (timestamps, backendData),
                DataSeries = [dataSeries],
                Name = name,
                GroupId = ChannelGroupsAtStart[i].Id,
                Fit = FittingTracker.Fit(ChannelGroupsAtStart[i], new DenseFitData<int>(dataPoints, yData)),
            });
        }

        return dataList;
    }

    #endregion

    #region Export

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        long[]? timestamps = null;
        List<string> titles = [];
        List<ExportColumnGroup> dataLists = [];

        foreach (var measurementData in dataList)
        {
            // With several groups, each column title is prefixed by the group name.
            string title = measurementData.Name != null ? $"{measurementData.Name} ({YTitle})" : YTitle;
            var (backendTimeStamps, backendData) = ((long[] timestamps, int[] dataPoints))measurementData.BackendData;
            // Every entry overwrites timestamps, so the time column comes from the last entry.
            timestamps = backendTimeStamps;
            titles.Add(title);
            dataLists.Add(backendData);
        }

        titles.Insert(0, $"{XTitle} (ps)");
        // The time column goes first. With an empty dataList, timestamps stays null.
        dataLists.Insert(0, timestamps!);

        Exporter.ExportTable(writer, titles, [.. dataLists]);
    }

    #endregion

    #region Configuration

    public class HistogramConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                var baseOptions = base.Options;
                baseOptions = baseOptions with { IsAutosaveDataAvailable = true, IsAutosaveTimeTagsAvailable = true, IsFittingAvailable = true };
                return baseOptions;
            }
        }

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
        {
            get
            {
                // Same channel rules as the logarithmic histogram, plus the per-group option to
                // hide the peak at time zero.
                return base.ChannelOptions with { CanAddChannelGroups = true, MinChannelCount = 2, CanHidePeakAtT0 = true };
            }
        }

        [Display(Order = 100)]
        [DisplayName("Bin width")]
        public NumericParameter<long> BinWidth { get; set; } = new(100, 1, long.MaxValue) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };

        [DisplayName("Number of bins")]
        public NumericParameter<int> NCounts { get; set; } = new(1000, 1, int.MaxValue);

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Histogram";

        public HistogramConfiguration()
        {
            // Starts with one default start/click channel group.
            ChannelGroupsList = [CreateChannelGroup()];
        }

        protected sealed override MeasurementChannelList CreateChannelGroup()
        {
            return new MeasurementChannelList
            {
                ChannelsList = [
                    new MeasurementChannel("Start Channel", isRequired: true),
                    new MeasurementChannel("Click Channel", isRequired: true)
                ],
            };
        }

        public override string ToString()
        {
            // n0 prints whole numbers with group separators for the current culture.
            return $"Name: {Name}, BinWidth: {BinWidth.Value:n0}, NCounts: {NCounts.Value:n0}";
        }
    }

    #endregion
}
