/*
 * Measures frequency stability of a single channel over a logarithmic set of averaging intervals
 * and shows or exports the resulting deviations. InstantiateBackendMeasurement turns the log-scale
 * settings into integer tau points through GetPoints and starts the backend. It turns underflow
 * and overflow errors into a message that names a recommended unit count. GetMeasurementData takes
 * a data snapshot, builds three series chosen by the display domain, and caches the snapshot for
 * monitor export. Main export writes all seven deviation columns, and monitor export writes the
 * frequency and phase trace. Both exports label against the nominal frequency captured when the
 * measurement started.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class FrequencyStabilityMeasurement :
	Measurement<FrequencyStabilityMeasurement.FrequencyStabilityConfiguration, FrequencyStability>
{
	private double _nominalFrequencyAtStart;
	private FrequencyStabilityData? _monitorData;

	protected override void InstantiateBackendMeasurement()
	{
		// Only channels[0] is passed to the backend below, even though the whole group is
		// collected.
		var channels = Configuration.SingleChannelGroup.Channels.Items.Select(ch => ch.BackendChannelNumber).ToArray();

		try
		{
			BackendMeasurements =
			[
				new FrequencyStability(SyncedTimeTagger,
				                       channels[0],
				                       GetPoints(Configuration.LogScaleUnit,
				                                 Configuration.UnitCount.Value,
				                                 Configuration.PointsPerUnitCount.Value),
				                       Configuration.Average.Value,
				                       Configuration.TraceLength.Value)
			];
		}
		catch (Exception e)
		{
			var id = Porcelain.GetBackendMessageId(e.Message).Item1;
			
			// Any backend error other than underflow or overflow propagates unchanged.
			if (id != BackendMessageId.UNDERFLOW && id != BackendMessageId.OVERFLOW) throw;
			
			_logger.LogTrace("Cannot start FrequencyStability measurement. {Message}", e.Message);
			
			// These recommended maxima match the configuration defaults only for decades (6
			// units).
			var (unitCount, unitName) = Configuration.LogScaleUnit switch
			{
				LogScaleUnit.Octave => (25, "octaves"),
				LogScaleUnit.Decade => (6, "decades"),
				_ => throw Checker.NewWrongPlaceException()
			};
			
			throw new FriendlyException($"""
				                             Incorrect 'Number of units'. The recommended maximum value is {unitCount} {unitName}.
				                             """);
		}

		// Captured after a successful start so monitor export labels and offsets use the nominal
		// frequency in force at start, not later edits. The cached snapshot is cleared so monitor
		// export fetches fresh data until the next GetMeasurementData.
		_nominalFrequencyAtStart = Configuration.NominalFrequency;
		_monitorData = null;
	}

	private static ulong[] GetPoints(LogScaleUnit logBase, int units, int divisionsPerUnit)
	{
		// Points are base^(i + division/divisionsPerUnit), rounded. For example, with Decade, 2
		// units and 2 per unit, the loop gives [1, 3, 10, 32, 100]. With divisionsPerUnit 1 only
		// whole powers are added, and with units 0 the result is just [1].
		int baseNum = logBase == LogScaleUnit.Octave ? 2 : 10;

		List<ulong> points = [1];
		
		for (var i = 0; i < units; i++)
		{
			for (var division = 1; division < divisionsPerUnit; division++)
			{
				points.Add((ulong)Math.Round(Math.Pow(baseNum, i + (double)division / divisionsPerUnit)));	
			}
			points.Add((ulong)Math.Round(Math.Pow(baseNum, i + 1)));
		}
		
		// Rounding makes small points collide, e.g. decade with 20 per unit gives 10^0.05≈1.12→1
		// and 10^0.1≈1.26→1. Distinct drops the repeats while keeping first-seen order, so the
		// points stay ascending.
		return [..points.Distinct()];
	}

	protected override IReadOnlyList<MeasurementData> GetMeasurementData()
	{
		if (BackendMeasurements[0] == null)
		{
			Checker.ShouldNotBeHere(new FriendlyException("GetDataFrameInternal, BackendMeasurement == null."));
			return null!;
		}

		var f = BackendMeasurements[0].getDataObject();
		// Stores this snapshot so monitor export matches the data last shown instead of newer
		// backend data.
		_monitorData = f;

		double[] adev, hdev, mdev;
		string[] titles;
		
		var tau = f.getTau();
		// In the Time domain the third series is TDEV, so the local named mdev holds TDEV here.
		if (Configuration.Domain == FrequencyStabilityDomain.Time)
		{
			adev = f.getADEVScaled();
			hdev = f.getHDEVScaled();
			mdev = f.getTDEV();
			titles = ["Scaled ADEV", "Scaled HDEV", "TDEV"];
		}
		else
		{
			adev = f.getADEV();
			hdev = f.getHDEV();
			mdev = f.getMDEV();
			titles = ["ADEV", "HDEV", "MDEV"];
		}

		// Each series gets its own ConvertAll copy of tau as doubles rather than sharing one X
		// array.
		IDataSeries[] datas = [
			new XyDataSeries<double, double>(Array.ConvertAll(tau, x => x * 1.0), adev),
			new XyDataSeries<double, double>(Array.ConvertAll(tau, x => x * 1.0), hdev),
			new XyDataSeries<double, double>(Array.ConvertAll(tau, x => x * 1.0), mdev),
		];

		datas[0].SeriesName = titles[0];
		datas[1].SeriesName = titles[1];
		datas[2].SeriesName = titles[2];
		
		return [new MeasurementData { BackendData = f, DataSeries = datas }];
	}

	/// <summary>
	/// Before the first GetMeasurementData after a start, the snapshot is null, so data is read
	/// directly from the backend.
	/// </summary>
	protected override object GetMonitorDataObjects() => _monitorData ?? BackendMeasurements[0].getDataObject();

	protected override void ExportMainData(InvariantStreamWriter writer,
	                                       IReadOnlyList<MeasurementData> dataList)
	{
		var data = (FrequencyStabilityData)dataList[0].BackendData!;

		// Exports every deviation regardless of Domain, with headers in the same order as the
		// arrays.
		Exporter.ExportBackendData(writer, [
			data.getTau(), data.getADEV(), data.getHDEV(), data.getMDEV(), data.getADEVScaled(),
			data.getHDEVScaled(), data.getTDEV(),
		], [
			"Tau (s)", "ADEV", "HDEV", "MDEV", "Scaled ADEV", "Scaled HDEV", "TDEV",
		]);
	}

	protected override void ExportMonitorData(InvariantStreamWriter writer, object? monitorBackendData)
	{
		var traceData = (FrequencyStabilityData)monitorBackendData!;

		// The absolute trace frequency and its header both use the frequency captured at start, so
		// they stay consistent if the setting changed since.
		Exporter.ExportBackendData(writer, [
			traceData.getTraceIndex(), traceData.getTraceFrequencyAbsolute(_nominalFrequencyAtStart),
			traceData.getTraceFrequency(), traceData.getTracePhase(),
		], [
			"Time (s)", $"Freq. offset from {_nominalFrequencyAtStart} (Hz)", "Freq. error (pp1)",
			"Phase error (s)",
		]);
	}

	public class FrequencyStabilityConfiguration : Configuration
	{
		public LogScaleUnit _logScaleUnit;
		private FrequencyStabilityDomain _domain;
		private FrequencyTrace _frequencyTrace;
		private double _nominalFrequency;

		[JsonIgnore]
		public override ConfigurationOptions Options => base.Options with
		{
			ShowReferenceClockUi = true,
			IsAutosaveAvailable = true,
		};

		[DisplayName("Log scale unit")]
		[Display(Order = 100)]
		public LogScaleUnit LogScaleUnit
		{
			get => _logScaleUnit;
			set => NotifyPropertyChanged(ref _logScaleUnit, value);
		}

		/// <summary>
		/// Together with LogScaleUnit and PointsPerUnitCount this feeds GetPoints; Order 100–102
		/// keeps the three together in the editor.
		/// </summary>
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

		public FrequencyStabilityConfiguration()
		{
			// The defaults of Decade, 6 units and 20 per unit give at most 1 + 6×20 = 121 tau
			// points up to 10^6, fewer after duplicate removal.
			_logScaleUnit = LogScaleUnit.Decade;
			Name = "Frequency Stability";

			UnitCount = new NumericParameter<int>(6, 1);
			PointsPerUnitCount = new NumericParameter<int>(20, 1);
			Average = new NumericParameter<int>(100000, 1);
			TraceLength = new NumericParameter<ulong>(1000, 100);

			List<MeasurementChannel> channels = [new("Channel 1", true)];

			ChannelGroupsList = [new MeasurementChannelList { ChannelsList = channels }];

			// Default these properties
			Domain = FrequencyStabilityDomain.Allan;
			var type = typeof(FrequencyStabilityMeasurement);
			// Axis scaling starts from the chart feature defaults registered for this measurement
			// type.
			IsXAxisLogarithmic = ChartFeatureMatrix.IsFeatureOnByDefault(type, ChartFeature.XAxisLogarithmic);
			IsYAxisLogarithmic = ChartFeatureMatrix.IsFeatureOnByDefault(type, ChartFeature.YAxisLogarithmic);
		}

		public override string ToString()
		{
			return "Name: " + Name;
		}
	}
}
