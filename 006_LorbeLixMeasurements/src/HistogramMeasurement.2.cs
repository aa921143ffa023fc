/*
 * Configures and runs start/click time-difference histograms, one backend Histogram per channel
 * group, and turns their bins into chart series and export tables. In each group the first channel
 * is the start and the second is the click. GetMeasurementData reads the bin timestamps once and
 * checks that every backend agrees on them. It can zero the first plotted bin and keeps the raw
 * arrays so that ExportMainData can write one time column followed by one count column per group.
 */
namespace LorbeLix.Measurements;

using Base;
using Foundation;
using Primitives;
using SciChart.Charting.Model.DataSeries;
using ElriVik.TimeTagger;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

public class HistogramMeasurement : MultiChannelGroupMeasurement<HistogramMeasurement.HistogramConfiguration, Histogram>
{
    public class HistogramConfiguration : Configuration
    {
        public HistogramConfiguration()
        {
            Name = "Histogram";

            // Bin width is in picoseconds and must be at least 1. The defaults give 1000 bins of
            // 100 ps each.
            BinWidth = new NumericParameter<long>(100, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico,
            };

            NCounts = new NumericParameter<int>(1000, 1, int.MaxValue);

            ChannelGroupsList = [CreateChannelGroup()];
        }

        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                var options = base.Options;
                options.IsAutosaveAvailable = true;
                return options;
            }
        }

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
        {
            // Groups need at least two channels because InstantiateSingleBackendMeasurement reads
            // channels 0 and 1.
            get => base.ChannelOptions with
            {
                CanAddChannelGroups = true,
                MinChannelCount = 2,
                CanHidePeakAtT0 = true,
            };
        }

        [DisplayName("Bin width"), Display(Order = 100)]
        public NumericParameter<long> BinWidth { get; set; }

        [DisplayName("Number of bins")]
        public NumericParameter<int> NCounts { get; set; }

        /// <summary>
        /// Each new group starts with the two required channels in start, click order, and the
        /// backend setup relies on that order.
        /// </summary>
        protected sealed override MeasurementChannelList CreateChannelGroup()
        {
            return new MeasurementChannelList
            {
                ChannelsList = [
                    new("Start Channel", true),
                    new("Click Channel", true),
                ],
            };
        }

        public override string ToString()
        {
            return $"Name: {Name}, BinWidth: {BinWidth.Value:n0}, NCounts: {NCounts.Value:n0}";
        }
    }

    public const string XTitle = "Time";
    public const string YTitle = "Counts per bin";

    // Helper Methods
    protected override Histogram InstantiateSingleBackendMeasurement(MeasurementChannelList channelGroup)
    {
        var startChannelUiIdx = channelGroup.Channels.Items[0].BackendChannelNumber;
        var clickChannelUiIdx = channelGroup.Channels.Items[1].BackendChannelNumber;

        // The Histogram constructor takes the click channel before the start channel.
        return new Histogram(
            SyncedTimeTagger,
            clickChannelUiIdx,
            startChannelUiIdx,
            Configuration.BinWidth.Value,
            Configuration.NCounts.Value);
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        // Timestamps are shared by all groups, so they are fetched and converted once, outside the
        // loop.
        var (timestamps, timestampsSec) = GetTimestamps();

        var dataList = new List<MeasurementData>();

        for (int i = 0; i < BackendMeasurements.Count; i++)
        {
            var backendMeasurement = BackendMeasurements[i];
            var hidePeakAtT0 = HidePeakAtT0[i];
            var countRates = backendMeasurement.getData();
            var countRatesUsed = countRates;

            if (hidePeakAtT0)
            {
                // Hiding the peak at t0 zeroes bin 0, which is only meaningful when that bin
                // starts at time 0.
                Checker.ShouldBe(timestamps[0] == 0, "timeStamps[0] == 0");
                // The copy leaves countRates untouched in BackendData, so exports still hold the
                // real first bin and only the plotted series shows 0.
                countRatesUsed = [.. countRates];
                countRatesUsed[0] = 0;
            }

            // Series get names only when there is more than one group, so a single histogram has
            // no legend name and exports under the plain YTitle.
            var seriesName = BackendMeasurements.Count > 1 ? MeasurementNames[i] : null;

            var dataSeriesList = new List<IDataSeries>(1) {
                new XyDataSeries<double, int>(timestampsSec, countRatesUsed){ SeriesName = seriesName },
            };

            dataList.Add(new MeasurementData
            {
                BackendData = (timestamps, countRates),
                DataSeries = dataSeriesList,
                Name = seriesName,
            });
        }

        return dataList;
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        long[]? timestamps = null;

        var header = new List<string>();
        var data = new List<ExportColumnGroup>();

        foreach (var measurementData in dataList)
        {
            var fullYTitle = measurementData.Name is not null ? $"{measurementData.Name} (Counts per bin)" : YTitle;
            // GetTimestamps has already checked that all backends share timestamps, so keeping the
            // last group's array is enough for the time column.
            var (backendTimestamps, countsPerBin) = ((long[], int[]))measurementData.BackendData;
            timestamps = backendTimestamps;

            header.Add(fullYTitle);
            data.Add(countsPerBin);
        }

        header.Insert(0, $"Time (ps)");
        // The time column is placed first once all count columns are collected. With an empty
        // dataList, timestamps is still null here.
        data.Insert(0, timestamps!);

        Exporter.ExportTable(writer, header, [.. data]);
    }

    private (long[] timestamps, double[] timestampsSec) GetTimestamps()
    {
        long[]? timestamps = null;
        double[]? timestampsSec = null;

        foreach (var backendMeasurement in BackendMeasurements)
        {
            if (timestamps is null)
            {
                timestamps = backendMeasurement.getIndex();
                // Picoseconds are converted to seconds for the chart x axis. For example, 2500 ps
                // becomes 2.5e-9 s.
                timestampsSec = Array.ConvertAll(timestamps, x => x * 1e-12);
            }
            else if (!backendMeasurement.getIndex().SequenceEqual(timestamps))
            {
                // Groups with different bin edges could not share one x axis or one time column,
                // so this throws.
                throw new InvalidOperationException("Got unequal timestamps for HistogramMeasurement.");
            }
        }

        // With no backends, both arrays are returned as null.
        return (timestamps!, timestampsSec!);
    }
}
