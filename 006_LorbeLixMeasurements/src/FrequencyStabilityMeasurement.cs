/*
 * Runs a frequency-stability analysis on a single input channel and charts three deviation curves
 * against averaging time tau. InstantiateBackendMeasurement builds the tau points on a log grid
 * from the unit settings and creates the backend. It also turns two known backend errors into a
 * user-facing message and snapshots the nominal frequency. GetMeasurementData reads the data
 * object, keeps it as monitor data, and picks either the scaled and time-deviation curves or the
 * plain ADEV, HDEV and MDEV curves. Main export always writes all seven columns against tau;
 * monitor export writes the frequency and phase trace using the nominal frequency captured at
 * start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class FrequencyStabilityMeasurement : Measurement<FrequencyStabilityMeasurement.FrequencyStabilityConfiguration,FrequencyStability>
{
	/// <summary>
	/// Copy of NominalFrequency taken when the backend is created, so monitor export keeps using
	/// that value even if the user edits the setting afterwards.
	/// </summary>
	private double _nominalFrequencyAtStart ;

	/// <summary>
	/// Reset to null on every instantiation; until GetMeasurementData runs again,
	/// GetMonitorDataObjects falls back to a fresh backend data object.
	/// </summary>
	private FrequencyStabilityData _monitorData; // Captured in GetMeasurementData


    protected override void InstantiateBackendMeasurement()
    {
        // Only the first entry is passed to the backend; the configuration's group holds one
        // mandatory channel.
        var channelsArray =
            Configuration.SingleChannelGroup.Channels.Items
                .Select(ch => ch.BackendChannelNumber)
                .ToArray();
        // Only the two listed backend message ids become a friendly message; the bare throw
        // rethrows any other exception with its original stack.
        try
        {
            BackendMeasurements =
            [
                new FrequencyStability(
                    SyncedTimeTagger,
                    channelsArray[0],
                    GetPoints(Configuration.LogScaleUnit, Configuration.UnitCount.Value, Configuration.PointsPerUnitCount.Value),
                    Configuration.Average.Value,
                    Configuration.TraceLength.Value
                )
            ];
        }
        catch (Exception e)
        {
	        BackendMessageId backendMessageId = Instruments.Porcelain.GetBackendMessageId(e.Message).Item1;
            if (backendMessageId is BackendMessageId.O_SQUARED_TOO_LARGE or BackendMessageId.M_TOO_BIG)
            {
                _logger.LogTrace("Cannot start FrequencyStability measurement. {Message}", e.Message);
                // The recommended maximum depends on the log unit; an unexpected unit throws
                // instead of producing a message.
                var (maxValue, unitString) = Configuration.LogScaleUnit switch
                {
                    LogScaleUnit.Octave => (25, "octaves"),
                    LogScaleUnit.Decade => (6, "decades"),
                    _ => throw Checker.NewWrongPlaceException(),
                };
                throw new FriendlyException(
                    $@"Incorrect 'Number of units'. The recommended maximum value is {maxValue} {unitString}.");
            }

            throw;
        }

        _nominalFrequencyAtStart = Configuration.NominalFrequency;
        _monitorData = null;
    }

    private static ulong[] GetPoints(LogScaleUnit logBase, int units, int divisionsPerUnit)
    {
        // Worked example with octaves, 2 units and 4 points per unit. For i = 0, 2^0.25, 2^0.5 and
        // 2^0.75 round to 1, 1 and 2, then 2 is added. For i = 1 the points are 2, 3, 3, then 4.
        // The list 1,1,1,2,2,2,3,3,4 becomes 1,2,3,4 after Distinct.
        var b = logBase == LogScaleUnit.Octave ? 2 : 10;

        // Create List of points, from 1
        var ret = new List<ulong> { 1 };
        for (var i = 0; i < units; i++)
        {
            // Divisions run from 1 to divisionsPerUnit − 1, so with one point per unit only the
            // integer powers are added; with zero units the result is just [1].
            for (var division = 1; division < divisionsPerUnit; division++)
                ret.Add((ulong)Math.Round(Math.Pow(b, (i + division / (double)divisionsPerUnit))));
            // This is to avoid rounding errors
            ret.Add((ulong)Math.Round(Math.Pow(b, i + 1)));
        }

        // Pow and rounding never decrease as the exponent grows, and Distinct keeps first
        // occurrences in order. The returned tau points are therefore ascending with no
        // duplicates, even where a fine grid at low exponents rounds several points to the same
        // value.
        return [..ret.Distinct()];
    }


    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        if (BackendMeasurements[0] == null) // The measurement was not instantiated yet, there is no data.
        {
            Checker.ShouldNotBeHere(new FriendlyException("GetDataFrameInternal, BackendMeasurement == null."));
            return null;
        }

        var fs = BackendMeasurements[0].getDataObject();
        _monitorData = fs; //Capture object so all tau points are evaluated and displayed even if the user changes the parameter
        double[] plotMatrix1, plotMatrix2, plotMatrix3; //Temporary internal buffers
        string[] titles;
        var tauSoc = fs.getTau();
        // Time selects scaled ADEV, scaled HDEV and TDEV; every other domain value, including the
        // default Allan, falls to the plain ADEV, HDEV and MDEV branch.
        if (Configuration.Domain == FrequencyStabilityDomain.Time)
        {
            // Scaled or TDEV
            plotMatrix1 = fs.getADEVScaled();
            plotMatrix2 = fs.getHDEVScaled();
            plotMatrix3 = fs.getTDEV();
            titles = ["Scaled ADEV", "Scaled HDEV", "TDEV"];
        }
        else
        {
            plotMatrix1 = fs.getADEV();
            plotMatrix2 = fs.getHDEV();
            plotMatrix3 = fs.getMDEV();
            titles = ["ADEV", "HDEV", "MDEV"];
        }

        // Each series gets its own double copy of the tau array from Array.ConvertAll as X values,
        // with one deviation array as Y.
        IDataSeries[] dataSeries =
        [
            new XyDataSeries<double, double>(Array.ConvertAll(tauSoc, x => x * 1.0), plotMatrix1),
            new XyDataSeries<double, double>(Array.ConvertAll(tauSoc, x => x * 1.0), plotMatrix2),
            new XyDataSeries<double, double>(Array.ConvertAll(tauSoc, x => x * 1.0), plotMatrix3),
        ];
        dataSeries[0].SeriesName = titles[0];
        dataSeries[1].SeriesName = titles[1];
        dataSeries[2].SeriesName = titles[2];

        return
        [
            new()
            {
                BackendData = fs,
                GroupId = Configuration.SingleChannelGroup.Id,
                DataSeries = dataSeries,
            }
        ];
    }

    /// <summary>
    /// Prefers the object captured by GetMeasurementData, so the monitor data and the chart come
    /// from the same snapshot.
    /// </summary>
    protected override object GetMonitorDataObjects()
    {
        return _monitorData ?? BackendMeasurements[0].getDataObject();
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        var fs = (FrequencyStabilityData)dataList[0].BackendData!;
        // Writes every deviation type regardless of Domain, so the file does not depend on which
        // curves were displayed. The header list must stay in the same order as the arrays.
        Exporter.ExportBackendData(writer, [
                fs.getTau(), fs.getADEV(), fs.getHDEV(), fs.getMDEV(),
                fs.getADEVScaled(), fs.getHDEVScaled(), fs.getTDEV(),
            ],
            ["Tau (s)", "ADEV","HDEV","MDEV","Scaled ADEV","Scaled HDEV","TDEV"]);
    }

    protected override void ExportMonitorData(InvariantStreamWriter writer, object monitorBackendData)
    {
        var fs = (FrequencyStabilityData)monitorBackendData;
        // The absolute frequency and its header both use _nominalFrequencyAtStart; a value of
        // 10000000 gives the column "Freq. offset from 10000000 (Hz)".
        Exporter.ExportBackendData(writer, [
                fs.getTraceIndex(),
                fs.getTraceFrequencyAbsolute(_nominalFrequencyAtStart), fs.getTraceFrequency(), fs.getTracePhase(),
            ],
            ["Time (s)", $"Freq. offset from {_nominalFrequencyAtStart} (Hz)", "Freq. error (pp1)", "Phase error (s)"]);
    }

    public class FrequencyStabilityConfiguration : Configuration
    {
        private FrequencyStabilityDomain _domain;
        public LogScaleUnit _logScaleUnit;
        private FrequencyTrace _frequencyTrace;
        private double _nominalFrequency;

        [JsonIgnore]
        public override ConfigurationOptions Options =>
            base.Options with
            {
                ShowReferenceClockUi = true,
                IsAutosaveDataAvailable = true,
                IsAutosaveTimeTagsAvailable = true,
            };

        /// <summary>
        /// Three lines per group, matching the three series built in GetMeasurementData.
        /// </summary>
        protected override int GetLineCount(MeasurementChannelList group)
        {
            return 3;
        }

        [DisplayName("Log scale unit")]
        [Display(Order = 100)]
        public LogScaleUnit LogScaleUnit
        {
            get => _logScaleUnit;
            set => NotifyPropertyChanged(ref _logScaleUnit, value);
        }

        [DisplayName("Number of units")]
        [Display(Order = 101)]
        public NumericParameter<int> UnitCount { get; set; }

        [DisplayName("Points per unit")]
        [Display(Order = 102)]
        public NumericParameter<int> PointsPerUnitCount { get; set; }

        [DisplayName("Average")]
        public NumericParameter<int> Average { get; set; }

        [DisplayName("Trace Length")]
        public NumericParameter<ulong> TraceLength { get; set; }

        [DisplayName("Domain")]
        [PresentationParameter]
        [Category("Display")]
        public FrequencyStabilityDomain Domain
        {
            get => _domain;
            set => NotifyPropertyChanged(ref _domain, value);
        }

        [DisplayName("Frequency trace")]
        [PresentationParameter]
        [Category("Display")]
        public FrequencyTrace FrequencyTrace
        {
            get => _frequencyTrace;
            set => NotifyPropertyChanged(ref _frequencyTrace, value);
        }

        [DisplayName("Nominal frequency")]
        [PresentationParameter]
        [Category("Display")]
        public double NominalFrequency
        {
            get => _nominalFrequency;
            set => NotifyPropertyChanged(ref _nominalFrequency, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Frequency Stability";

        public FrequencyStabilityConfiguration()
        {
            // Sets the backing field directly, so no change notification is raised during
            // construction. The defaults are decades, 6 units and 20 points per unit.
            _logScaleUnit = LogScaleUnit.Decade;
            UnitCount = new(6, 1, int.MaxValue);
            PointsPerUnitCount = new(20, 1, int.MaxValue);
            Average = new(100000, 1, int.MaxValue);
            TraceLength = new(1000, 100, ulong.MaxValue);
            List<MeasurementChannel> channels =
            [
                new("Channel 1", isRequired: true),
            ];
            ChannelGroupsList = [new MeasurementChannelList
			{
				ChannelsList = channels
			}];

            Domain = FrequencyStabilityDomain.Allan;
			var type = typeof(FrequencyStabilityMeasurement);
            // Logarithmic axes follow the chart feature defaults for this measurement type.
            IsXAxisLogarithmic = ChartFeatureMatrix.IsFeatureOnByDefault(type, ChartFeature.LogX);
            IsYAxisLogarithmic = ChartFeatureMatrix.IsFeatureOnByDefault(type, ChartFeature.LogY);
        }

        public override string ToString()
        {
            return "Name: " + Name;
        }
    }
}
