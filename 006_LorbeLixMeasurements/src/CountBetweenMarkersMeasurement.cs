/*
 * Counts events on a click channel into a fixed number of bins marked out by begin and end marker
 * channels, using a single CountBetweenMarkers backend for one channel group. The configuration
 * fixes the channel order as click, begin, end, and InstantiateBackendMeasurement passes them to
 * the backend by position; the end channel may be left unused. Charts plot counts against bin
 * number, while the export writes the backend's start times in picoseconds beside the counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements
{
    public class CountBetweenMarkersMeasurement : Measurement<CountBetweenMarkersMeasurement.CountBetweenMarkersConfiguration, CountBetweenMarkers>
    {
        public class CountBetweenMarkersConfiguration : Configuration
        {
            [JsonIgnore]
            public override ConfigurationOptions Options
            {
                get
                {
                    var options = base.Options;
                    options = options with { IsAutosaveDataAvailable = true };
                    return options;
                }
            }

            [JsonIgnore]
            public override ConfigurationChannelOptions ChannelOptions
            {
                // Three channels are required even though the end channel may be marked unused.
                get { return base.ChannelOptions with { MinChannelCount = 3 }; }
            }

            public override string DisplayTypeName => "Count between markers";

            [DisplayName("Number of bins")]
            public NumericParameter<int> NCounts { get; set; }

            public CountBetweenMarkersConfiguration()
            {
                Name = "Count between markers";

                // Defaults to 1000 bins with a minimum of 1; the value becomes the backend's bin
                // count.
                NCounts = new NumericParameter<int>(1000, 1, int.MaxValue);
                List<MeasurementChannel> channels =
                [
                    new MeasurementChannel("Click Channel", true),
                    new MeasurementChannel("Begin Channel", true),
                    new MeasurementChannel("End Channel", true) { CanBeUnused = true }
                ];
                ChannelGroupsList = [new MeasurementChannelList { ChannelsList = channels }];
            }

            public override string ToString()
            {
                return $"Name: {Name}";
            }
        }

        public const string XTitle = "Bin number";

        public const string XTitleExport = "Start time";

        public const string YTitle = "Counts per bin";

        protected override void InstantiateBackendMeasurement()
        {
            // Positions 0, 1 and 2 must stay click, begin and end, as set in the configuration
            // constructor, because the backend receives them by position.
            var channels = Configuration.SingleChannelGroup.Channels.Items;
            BackendMeasurements =
            [
                new CountBetweenMarkers(
                    SyncedTimeTagger,
                    channels[0].BackendChannelNumber,
                    channels[1].BackendChannelNumber,
                    channels[2].BackendChannelNumber,
                    Configuration.NCounts.Value
                )
            ];
        }

        protected override System.Collections.Generic.IReadOnlyList<MeasurementData> GetMeasurementData()
        {
            long[] indexes = BackendMeasurements[0].getIndex();
            int[] counts = BackendMeasurements[0].getData();
            // The x axis is the bin number from 0 to counts.Length - 1 rather than the backend
            // index, so 1000 bins plot at 0 to 999.
            var dataSeries = new XyDataSeries<int, int>(Enumerable.Range(0, counts.Length).ToArray(), counts, false, null);
            return [
                new()
                {
                    // The untouched tuple of index and counts is kept for export, which casts it
                    // back to exactly this type.
                    BackendData = (indexes, counts),
                    DataSeries = [dataSeries],
                    GroupId = Configuration.SingleChannelGroup.Id,
                }
            ];
        }

        protected override void ExportMainData(InvariantStreamWriter writer, System.Collections.Generic.IReadOnlyList<MeasurementData> dataList)
        {
            // Only the first data entry is exported, and its index column is labelled as start
            // times in picoseconds.
            var (indexes, counts) = (ValueTuple<long[], int[]>)dataList[0].BackendData;
            Exporter.ExportBackendData(writer, indexes, counts, XTitleExport + " (ps)", YTitle);
        }
    }
}
