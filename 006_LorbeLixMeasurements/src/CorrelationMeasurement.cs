/*
 * Builds bidirectional time-difference histograms between pairs of channels, with one backend
 * Correlation per channel group, and turns their data into chart series and export tables.
 * GetMeasurementData first calls GetTimestamps, which requires every backend to report an
 * identical time index. It then reads either raw counts or normalized values from each backend,
 * depending on Configuration.Normalized. Each result keeps the untouched backend tuple of index
 * and values in BackendData. ExportMainData later pattern-matches that tuple by element type to
 * pick column titles, while the chart copy may have its zero-delay bin blanked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements
{
    public class CorrelationMeasurement : MultiChannelGroupMeasurement<CorrelationMeasurement.CorrelationConfiguration, Correlation>
    {
        public class CorrelationConfiguration : Configuration
        {
            [JsonIgnore]
            public override ConfigurationOptions Options
            {
                get
                {
                    var options = base.Options;
                    // Turns on autosave of data for this measurement type and keeps the other base
                    // options as they are.
                    options = options with { IsAutosaveDataAvailable = true };
                    return options;
                }
            }

            public override string DisplayTypeName => "Bidirectional histogram";

            [JsonIgnore]
            public override ConfigurationChannelOptions ChannelOptions
            {
                get
                {
                    // Several channel groups may be added, each needs at least two channels, and
                    // the zero-delay peak can be hidden for each group.
                    return base.ChannelOptions with
                    {
                        CanAddChannelGroups = true,
                        MinChannelCount = 2,
                        CanHidePeakAtT0 = true,
                    };
                }
            }

            /// <summary>
            /// Bin width in picoseconds (default 100, range 1 to 10^18); it and NCounts go
            /// unchanged to every Correlation backend.
            /// </summary>
            [DisplayName("Bin width")]
            [Display(Order = 100)]
            public NumericParameter<long> BinWidth { get; set; }

            [DisplayName("Number of bins")]
            public NumericParameter<int> NCounts { get; set; }

            private bool _normalized;

            /// <summary>
            /// Switching this makes GetMeasurementData read getDataNormalized instead of getData,
            /// which changes both the plot and the type of the exported column.
            /// </summary>
            [DisplayName("Normalization \u200A𝒈⁽²⁾")]
            [PresentationParameter]
            [Category("Display")]
            public bool Normalized
            {
                get => _normalized;
                set => NotifyPropertyChanged(ref _normalized, value);
            }

            public CorrelationConfiguration()
            {
                Name = "Bidirectional histogram";

                BinWidth = new NumericParameter<long>(100, 1, 1_000_000_000_000_000) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };
                NCounts = new NumericParameter<int>(1000, 1, int.MaxValue);
                // Starts with one group built by CreateChannelGroup, with a reference channel at
                // index 0 and a click channel at index 1.
                ChannelGroupsList = [CreateChannelGroup()];
                Normalized = false;
            }

            protected sealed override MeasurementChannelList CreateChannelGroup()
            {
                return new MeasurementChannelList()
                {
                    ChannelsList =
                    [
                        new MeasurementChannel("Reference Channel", true),
                        new MeasurementChannel("Click Channel", true),
                    ]
                };
            }

            public override string ToString()
            {
                return $"Name: {Name}, BinWidth: {BinWidth.Value:n0}, NCounts: {NCounts.Value:n0}";
            }
        }

        public const string XTitle = "Time differences";

        public const string YTitle = "Counts per bin";

        public const string YTitleNormalized = "Normalized correlation g(2)";

        #region MultiChannelGroupMeasurement implementation

        protected override Correlation InstantiateSingleBackendMeasurement(MeasurementChannelList channelGroup)
        {
            // The backend gets the channels in the reverse of list order: the group's second
            // channel is passed first and its first channel second.
            var startChannel = channelGroup.Channels.Items[1].BackendChannelNumber;
            var stopChannel = channelGroup.Channels.Items[0].BackendChannelNumber;
            return new Correlation(SyncedTimeTagger, startChannel, stopChannel, Configuration.BinWidth.Value, Configuration.NCounts.Value);
        }

        protected override IReadOnlyList<MeasurementData> GetMeasurementData()
        {
            var (timestamps, timestampsMs) = GetTimestamps();
            var measurementDataList = new List<MeasurementData>();
            // Index i is used in step across BackendMeasurements, HidePeakAtT0, MeasurementNames
            // and ChannelGroupsAtStart, one entry per channel group.
            for (int i = 0; i < BackendMeasurements.Count; i++)
            {
                var backendMeasurement = BackendMeasurements[i];
                var hidePeakAtT0 = HidePeakAtT0[i];
                object backendData;
                IDataSeries dataSeries;

                // The normalized and raw arrays differ in element type, and ExportMainData tells
                // the two tuples apart only by that type.
                if (Configuration.Normalized)
                {
                    var correlationValues = backendMeasurement.getDataNormalized();
                    backendData = (timestamps, correlationValues);
                    dataSeries = CreateDataSeries(timestampsMs, correlationValues, hidePeakAtT0);
                }
                else
                {
                    var correlationCounts = backendMeasurement.getData();
                    backendData = (timestamps, correlationCounts);
                    dataSeries = CreateDataSeries(timestampsMs, correlationCounts, hidePeakAtT0);
                }

                // A lone measurement gets no series name, so the legend and export headers stay
                // plain; with several, each is labelled by its measurement name.
                var seriesName = BackendMeasurements.Count > 1 ? MeasurementNames[i] : null;
                dataSeries.SeriesName = seriesName;

                measurementDataList.Add(new MeasurementData()
                {
                    BackendData = backendData,
                    DataSeries = [dataSeries],
                    Name = seriesName,
                    GroupId = ChannelGroupsAtStart[i].Id,
                });
            }

            return measurementDataList;
        }

        private IDataSeries CreateDataSeries<TY>(double[] xValues, TY[] yValues, bool hideT0)
            where TY : IComparable
        {
            if (hideT0)
            {
                // xValues must be sorted ascending and contain an exact 0 for the binary search to
                // find the zero-delay bin; otherwise the check fails.
                var indexT0 = Array.BinarySearch(xValues, 0);
                Checker.ShouldBe(indexT0 >= 0, nameof(indexT0) + " >= 0");
                // Copies the values before zeroing, so the array kept in BackendData, and
                // therefore the export, still holds the real value at zero delay.
                yValues = [.. yValues];
                yValues[indexT0] = default(TY);
            }
            return new XyDataSeries<double, TY>(xValues, yValues, false, null);
        }

        protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
        {
            long[] timestamps = null;
            var columnGroups = new List<string>();
            var countsColumnGroups = new List<ExportColumnGroup>();
            foreach (var measurementData in dataList)
            {
                string columnName;
                switch (measurementData.BackendData)
                {
                    // Normalized data carries double values and raw counts carry int values; any
                    // other shape is treated as a place the code should never reach.
                    case (long[] timestampsDouble, double[] countsDouble):
                        timestamps = timestampsDouble;
                        columnName = YTitleNormalized;
                        countsColumnGroups.Add(countsDouble);
                        break;
                    case (long[] timestampsInt, int[] countsInt):
                        timestamps = timestampsInt;
                        columnName = YTitle;
                        countsColumnGroups.Add(countsInt);
                        break;
                    default:
                        throw Checker.NewWrongPlaceException();
                }
                // With a name such as "A" and raw counts, the header becomes "A (Counts per bin)".
                columnName = measurementData.Name is not null ? $"{measurementData.Name} ({columnName})" : columnName;
                columnGroups.Add(columnName);
            }
            columnGroups.Insert(0, "Time differences (ps)");
            // The timestamps of the last entry serve for every column, which holds because
            // GetTimestamps already rejected differing indexes; the time column goes first.
            countsColumnGroups.Insert(0, (ExportColumnGroup)timestamps);
            Exporter.ExportTable(writer, columnGroups, [.. countsColumnGroups]);
        }

        private (long[] timestamps, double[] timestampsMs) GetTimestamps()
        {
            long[] timestamps = null;
            double[]? timestampsMs = null;
            foreach (var backendMeasurement in BackendMeasurements)
            {
                if (timestamps is null)
                {
                    // The first backend's index becomes the reference; it is in picoseconds and is
                    // scaled by 1e-12 for the chart axis, so 2500 becomes 2.5e-9.
                    timestamps = backendMeasurement.getIndex();
                    timestampsMs = Array.ConvertAll(timestamps, x => x * 1e-12);
                }
                else if (backendMeasurement.getIndex().AsSpan().SequenceEqual(timestamps) is false)
                {
                    // Any later backend whose index differs element by element aborts the read,
                    // since all series share one x axis and one export time column.
                    throw new InvalidOperationException("Got unequal timestamps for CorrelationMeasurement.");
                }
            }

            // With no backend measurements both values are null.
            return (timestamps, timestampsMs);
        }

        #endregion
    }
}
