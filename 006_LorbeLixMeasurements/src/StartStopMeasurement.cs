/*
 * Builds start-stop histograms, running one backend StartStop per channel group, each with a start
 * channel, a click channel and a bin width. GetMeasurementData turns each group's rows of time and
 * count into a plot series. It pads gaps with zero-count points spaced by the bin width captured
 * at start. ExportMainData works from the raw rows instead and writes one table with a shared time
 * column, zero-filling each group's counts where that group has no bin.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements
{
    public class StartStopMeasurement : MultiChannelGroupMeasurement<StartStopMeasurement.StartStopConfiguration, StartStop>
    {
        public const string XTitle = "Time";
        public const string YTitle = "Counts per bin";

        private const double PsToSecondFactor = 1e-12;

        public sealed class StartStopConfiguration : Configuration
        {
            /// <summary>
            /// Turns on autosave of data on top of the base options.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore]
            public override ConfigurationOptions Options
            {
                get
                {
                    var options = base.Options;
                    options = options with { IsAutosaveDataAvailable = true };
                    return options;
                }
            }

            /// <summary>
            /// Several channel groups may be added, each running its own backend StartStop. Every
            /// group needs at least its start and click channels.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore]
            public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with
            {
                CanAddChannelGroups = true,
                MinChannelCount = 2,
            };

            public override string DisplayTypeName => "Start Stop";

            public StartStopConfiguration()
            {
                Name = "Start Stop";
                // Bin width defaults to 100 ps and accepts values from 1 up to long.MaxValue.
                BinWidth = new NumericParameter<long>(100, 1, long.MaxValue)
                {
                    Unit = UnitType.Time,
                    ExpectedUnitFactor = UnitFactor.Pico
                };

                ChannelGroupsList = [CreateChannelGroup()];
            }

            protected override MeasurementChannelList CreateChannelGroup() => new()
            {
                ChannelsList =
                [
                    new MeasurementChannel("Start Channel", true),
                    new MeasurementChannel("Click Channel", true),
                ]
            };

            [DisplayName("Bin width")]
            [System.ComponentModel.DataAnnotations.Display(Order = 100)]
            public NumericParameter<long> BinWidth { get; set; }

            public override string ToString()
            {
                return $"Name: {Name}, BinWidth: {BinWidth.Value:n0}";
            }
        }

        /// <summary>
        /// Bin width in seconds, captured at start and used as the grid step when padding plot data
        /// for every group.
        /// </summary>
        private double _timeInterval;

        protected override void InstantiateBackendMeasurement()
        {
            // This must be set at start because ExtractAndPadData reads it for every group on each
            // data fetch.
            _timeInterval = Configuration.BinWidth.Value * PsToSecondFactor;
            base.InstantiateBackendMeasurement();
        }

        protected override StartStop InstantiateSingleBackendMeasurement(MeasurementChannelList channelGroup)
        {
            var ch1 = channelGroup.Channels.Items[0].BackendChannelNumber;
            var ch2 = channelGroup.Channels.Items[1].BackendChannelNumber;
            // The click channel is passed before the start channel, and every group shares the
            // same bin width.
            return new StartStop(SyncedTimeTagger, ch2, ch1, Configuration.BinWidth.Value);
        }

        protected override IReadOnlyList<MeasurementData> GetMeasurementData()
        {
            // Padding inserts zero points at irregular spacing, so the series is declared sorted
            // but not evenly spaced.
            var dataDistribution = new DataDistributionArgs
            {
                IsDataEvenlySpaced = false,
                IsDataSortedAscending = true,
                DoesDataContainNaN = false,
                DoesDataContainBoundaryValues = false
            };

            var dataList = new List<MeasurementData>();
            for (var iChannelGroup = 0; iChannelGroup < BackendMeasurements.Count; iChannelGroup++)
            {
                // Each row of the backend array holds a bin time in picoseconds and its count. An
                // array without rows yields an empty series.
                var data = BackendMeasurements[iChannelGroup].getData();

                XyDataSeries<double, long> dataSeries;
                if (data.GetLength(0) == 0)
                {
                    dataSeries = new XyDataSeries<double, long>();
                }
                else
                {
                    var (x, y) = ExtractAndPadData(data);
                    dataSeries = new XyDataSeries<double, long>(x, y, false, dataDistribution);
                }

                // Names are given only when there are several groups, so a lone group's series and
                // export column stay unnamed.
                var name = BackendMeasurements.Count > 1 ? MeasurementNames[iChannelGroup] : null;
                dataSeries.SeriesName = name;

                dataList.Add(new MeasurementData
                {
                    BackendData = data,
                    DataSeries = [dataSeries],
                    Name = name,
                    GroupId = ChannelGroupsAtStart[iChannelGroup].Id
                });
            }

            return dataList;
        }

        protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
        {
            // Export uses the raw picosecond times, not the padded ones. All groups are aligned on
            // the sorted union of their bin times.
            var exportData = dataList.Select(d => ExtractData((long[,]) d.BackendData)).ToArray();

            // Get histogram values
            var dimX = exportData.Select(d => d.x).ToArray();
            var dimY = exportData.Select(d => d.y).ToArray();

            // find name of header entries
            var headerXName = dimX
                .SelectMany(x => x)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();

            // export in tabular format, ask exporter for more info
            var exportNames = new List<string> { "Time (ps)" };
            var exportColumns = new List<ExportColumnGroup> { headerXName };

            for (var ch = 0; ch < dimY.Length; ch++)
            {
                // A group without a name, which happens only for a single group, falls back to
                // YTitle as its header.
                var name = dataList[ch].Name == null
                    ? YTitle
                    : dataList[ch].Name + " (Counts per bin)";
                exportNames.Add(name);
                var xData = dimX[ch];
                var yData = dimY[ch];

                var xLength = xData.Length;
                var headerLength = headerXName.Length;

                // Fill with zeros
                var paddedData = new long[headerLength];

                // This merge walk relies on each group's times being ascending and distinct. For
                // header [100, 200, 300] and a group with times [100, 300] and counts [5, 7], the
                // column becomes [5, 0, 7].
                for (int i = 0, j = 0; j < headerLength && i < xLength; j++)
                {
                    if (headerXName[j] == xData[i])
                    {
                        paddedData[j] = yData[i];
                        i++;
                    }
                }

                exportColumns.Add(paddedData);
            }

            Exporter.ExportTable(writer, exportNames, exportColumns.ToArray());
        }

        private (double[] x, long[] y) ExtractAndPadData(long[,] data)
        {
            var n = data.GetLength(0);

            var paddedData = new List<double>(n);
            var paddedLabels = new List<long>(n);

            // Empty input returns empty arrays without reading data[0, 0].
            if (n == 0) return (paddedData.ToArray(), paddedLabels.ToArray());

            // Initialize with valid values by taking the first value as reference and extrapolating backwards
            var lastTime = (data[0, 0] * PsToSecondFactor) - _timeInterval;

            for (var i = 0; i < n; i++)
            {
                // Handle padding at the beginning if the extrapolated start is not negative
                if (i == 0 && lastTime >= 0)
                {
                    paddedData.Add(lastTime);
                    paddedLabels.Add(0);
                }

                var currentTime = data[i, 0] * PsToSecondFactor;
                var timeDiff = currentTime - lastTime;

                // With 100 ps bins (1e-10 s) and times 1000, 1100 and 1500 ps, the last gap of
                // 4e-10 s passes both thresholds. That adds zeros at 1.2e-9 and 1.4e-9, so the
                // curve drops to zero beside each filled bin. A two-bin gap passes only the 1.5
                // test and gets one zero, which avoids a duplicate point.
                if (currentTime - lastTime > _timeInterval * 2.5)
                {
                    paddedData.Add(lastTime + _timeInterval);
                    paddedLabels.Add(0);
                }

                if (timeDiff > _timeInterval * 1.5)
                {
                    // Add a second bin if there's a skipped time slot so that the next graph does not start to skip
                    paddedData.Add(currentTime - _timeInterval);
                    paddedLabels.Add(0);
                }

                paddedData.Add(currentTime);
                paddedLabels.Add(data[i, 1]);

                lastTime = currentTime;
            }

            // Pad the end of data:
            paddedData.Add(lastTime + _timeInterval);
            paddedLabels.Add(0);

            return (paddedData.ToArray(), paddedLabels.ToArray());
        }

        /// <summary>
        /// Copies the two columns out unchanged, keeping times as picosecond longs so the export
        /// merge can match them exactly.
        /// </summary>
        private (long[] x, long[] y) ExtractData(long[,] data)
        {
            var n = data.GetLength(0);
            var xData = new long[n];
            var yData = new long[n];

            for (var i = 0; i < n; i++)
            {
                xData[i] = data[i, 0];
                yData[i] = data[i, 1];
            }

            return (xData, yData);
        }
    }
}
