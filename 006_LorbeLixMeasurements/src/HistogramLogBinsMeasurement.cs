/*
 * Builds one logarithmic-bin time-difference histogram per channel group and turns each into a
 * chart series, a fit and a tab-separated export. Setup converts the picosecond start and stop
 * times into base-10 exponents for the backend, then reads bin edges once after all groups exist.
 * Every group must share the same edges, so one set of bin start times in seconds serves all
 * series and a single time column serves the export. Each group's series shows either raw counts
 * or g(2), chosen by the Normalization setting, and the export always writes counts, g(2) and
 * normalization.
 */
using Microsoft.Extensions.Logging;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using ElriVik.TimeTagger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements;

/// <summary>
/// Logarithmic histogram measurement for the Time Tagger
/// </summary>
public class HistogramLogBinsMeasurement() : MultiChannelGroupMeasurement<HistogramLogBinsMeasurement.HistogramLogBinsConfiguration, HistogramLogBins>
{
    #region Properties & Fields

    public const string XTitle = "Time differences";
    public const string YTitle = "Counts/bin";
    public const string YTitleDegreeOfCoherence = "Normalized correlation g(2)";
    public const string YTitleNormalization = "Calculated normalization for each bin";

    private long[] _binEdges = null!;
    private double[] _binStartsSeconds = null!;

    #endregion

    #region Backend measurement instantiation

    protected override HistogramLogBins InstantiateSingleBackendMeasurement(MeasurementChannelList channelGroup)
    {
        // Picoseconds times 1e-12 give seconds, and log10 gives the exponent the backend takes:
        // the default 1000 ps is 1e-9 s and becomes -9, and the default stop of 1e9 ps becomes -3.
        var histogramStartExp = Math.Log10(Configuration.HistogramStart.Value * 1e-12);
        var histogramStopExp = Math.Log10(Configuration.HistogramStop.Value * 1e-12);
        // The first channel of a group is the start channel and the second is the click channel.
        // The click channel number is passed before the start channel number.
        int channelStart = channelGroup.Channels.Items[0].BackendChannelNumber;
        int channelStop = channelGroup.Channels.Items[1].BackendChannelNumber;
        return new HistogramLogBins(SyncedTimeTagger, channelStop, channelStart, histogramStartExp, histogramStopExp, Configuration.NCounts.Value);
    }

    protected override void InstantiateBackendMeasurement()
    {
        // GetBinTimes reads BackendMeasurements, so it must run after the base call has built
        // them. With no backend measurements it would return nulls.
        base.InstantiateBackendMeasurement();
        (_binEdges, _binStartsSeconds) = GetBinTimes();
    }

    #endregion

    #region Measurement lifecycle

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        var dataList = new List<MeasurementData>();

        for (int i = 0; i < BackendMeasurements.Count; i++)
        {
            var backendData = BackendMeasurements[i].getDataObject();
            // SecondOrderCoherence shows g(2) and None shows raw counts as doubles. Validate turns Physical
            // into None, so the throwing branch is not expected to be reached from loaded
            // settings.
            double[] yData = Configuration.Normalization switch
            {
                HistogramNormalization.None => Array.ConvertAll(backendData.getCounts(), x => (double)x),
                HistogramNormalization.SecondOrderCoherence => backendData.getG2(),
                _ => throw Checker.NewWrongPlaceException(),
            };
            // A series is named only when there are several groups. A null name also makes the
            // export write plain column titles.
            var name = BackendMeasurements.Count > 1 ? MeasurementNames[i] : null;
            IDataSeries dataSeries = new XyDataSeries<double, double>(_binStartsSeconds, yData) { SeriesName = name };

            // BackendData keeps the bin edges with the full data object, so the export can write
            // counts, g(2) and normalization whichever one is on screen.
            dataList.Add(new MeasurementData
            {
                BackendData = (_binEdges, backendData),
                DataSeries = [dataSeries],
                Name = name,
                GroupId = ChannelGroupsAtStart[i].Id,
                Fit = FittingTracker.Fit(ChannelGroupsAtStart[i], new DenseFitData<double>(_binStartsSeconds, yData)),
            });
        }

        return dataList;
    }

    #endregion

    #region Export

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        // The first column holds bin edges in picoseconds. Each group then adds three columns:
        // counts, g(2) and normalization.
        string header = $"\"{XTitle} (ps)\"";
        foreach (var measurementData in dataList)
        {
            if (measurementData.Name == null)
            {
                header += $"\t\"{YTitle}\"\t\"{YTitleDegreeOfCoherence}\"\t\"{YTitleNormalization}\"";
            }
            else
            {
                header += $"\t\"{measurementData.Name} ({YTitle})\"\t\"{measurementData.Name} ({YTitleDegreeOfCoherence})\"\t\"{measurementData.Name} ({YTitleNormalization})\"";
            }
        }
        writer.WriteLine(header);

        (long[] binEdges, _) = ((long[], HistogramLogBinsData))dataList[0].BackendData;
        var extractedBackendData = dataList.Select(d => d.BackendData).Cast<(long[] binEdges, HistogramLogBinsData)>().Select(x => x.Item2).Select(d => (d.getCounts(), d.getG2(), d.getG2Normalization())).ToArray();

        // N+1 edges bound N bins, so each row starts with a bin's left edge and stops one short of
        // the last edge.
        for (int i = 0; i < binEdges.Length - 1; ++i)
        {
            writer.Write(binEdges[i]);
            foreach ((ulong[] counts, double[] g2s, double[] normalizations) in extractedBackendData)
            {
                writer.Write('\t');
                writer.Write(counts[i]);
                writer.Write('\t');
                writer.Write(g2s[i]);
                writer.Write('\t');
                writer.Write(normalizations[i]);
            }
            writer.WriteLine();
        }
        // A final row carries only the last edge, which closes the last bin, and has no data
        // columns.
        writer.WriteLine(binEdges.Last());
    }

    #endregion

    #region Utility

    /// <summary>
    /// Takes the edges from the first backend measurement and requires at least two edges, which is
    /// one bin. Any later group whose edges differ throws, because the chart and export share one
    /// time axis.
    /// </summary>
    private (long[] binEdges, double[] binStartsSeconds) GetBinTimes()
    {
        long[]? binEdges = null;
        foreach (var bm in BackendMeasurements)
        {
            if (binEdges is null)
            {
                binEdges = bm.getBinEdges();
                Checker.MustBe(binEdges.Length >= 2);
            }
            else if (!bm.getBinEdges().SequenceEqual(binEdges))
            {
                throw new InvalidOperationException("Got unequal bin edges for HistogramLogBinsMeasurement.");
            }
        }

        // All edges except the last become bin start times in seconds. For example, edges [1000,
        // 2000, 4000] ps give starts [1e-9, 2e-9] s, one per bin.
        double[]? binStartsSeconds = binEdges == null ? null : binEdges.SkipLast(1).Select(e => e * 1e-12).ToArray();

        return (binEdges!, binStartsSeconds!);
    }

    #endregion

    #region Configuration

    public class HistogramLogBinsConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                var baseOptions = base.Options;
                // Enables data and time-tag autosave and fitting for this measurement type.
                baseOptions = baseOptions with { IsAutosaveDataAvailable = true, IsAutosaveTimeTagsAvailable = true, IsFittingAvailable = true };
                return baseOptions;
            }
        }

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
        {
            get
            {
                // Allows more channel groups, each with at least two channels, start and click.
                return base.ChannelOptions with { CanAddChannelGroups = true, MinChannelCount = 2 };
            }
        }

        [Display(Order = 100)]
        [DisplayName("Histogram start")]
        public NumericParameter<long> HistogramStart { get; set; } = new(1000, 1, 1000 * 1000 * 1000 * 1000L * 1000 * 1000) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };

        [Display(Order = 100)]
        [DisplayName("Histogram stop")]
        public NumericParameter<long> HistogramStop { get; set; } = new(1000000000, 1, 1000 * 1000 * 1000 * 1000L * 1000 * 1000) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };

        [DisplayName("Number of bins")]
        public NumericParameter<int> NCounts { get; set; } = new(100, 1, 1000);

        private HistogramNormalization _Normalization;
        [DisplayName("Normalization")]
        [PresentationParameter]
        [Category("Display")]
        public HistogramNormalization Normalization
        {
            get => _Normalization;
            // YUnit depends on Normalization, so both changes are announced together.
            set => NotifyPropertiesChanged(ref _Normalization, value, nameof(YUnit), nameof(Normalization));
        }

        [Browsable(false)]
        [JsonIgnore]
        public override UnitOfMeasure YUnit { get => Normalization == HistogramNormalization.None ? UnitOfMeasure.Counts : UnitOfMeasure.None; }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Logarithmic Histogram";

        /// <summary>
        /// Starts with one default channel group and g(2) display. Log axes are on by default when
        /// the chart feature matrix says so for this measurement type.
        /// </summary>
        public HistogramLogBinsConfiguration()
        {
            ChannelGroupsList = [CreateChannelGroup()];
            Normalization = HistogramNormalization.SecondOrderCoherence;

            var type = typeof(HistogramLogBinsMeasurement);
            IsXAxisLogarithmic = ChartFeatureMatrix.IsFeatureOnByDefault(type, ChartFeature.LogX);
            IsYAxisLogarithmic = ChartFeatureMatrix.IsFeatureOnByDefault(type, ChartFeature.LogY);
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

        /// <summary>
        /// Saved settings may still hold Physical ('Count density'), which GetMeasurementData
        /// cannot handle. Validate replaces it with None and tells the user through both the log
        /// and a notification.
        /// </summary>
        protected override void Validate()
        {
            base.Validate();
            if (Normalization == HistogramNormalization.Physical)
            {
                Normalization = HistogramNormalization.None;
                Context.Logger.LogWarning("Parameter 'Normalization' of the measurement {UserMeasurementName} had the value 'Count density' which is not supported any longer. Replaced with the value 'None'.", Name);
                MessagingInteractions.ShowASubtleNotification($"Parameter 'Normalization' of the measurement '{Name}' had the value 'Count density' which is not supported any longer. Replaced with the value 'None'.", NotificationSeverity.Warning);
            }
        }
    }

    #endregion
}
