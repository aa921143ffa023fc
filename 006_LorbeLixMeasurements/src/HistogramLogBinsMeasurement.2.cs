/*
 * Runs logarithmically binned time-difference histograms, one backend per configured start/click
 * channel group, and shows them as line series on a shared x axis. InstantiateBackendMeasurement
 * first runs the base implementation, which fills BackendMeasurements through
 * InstantiateSingleBackendMeasurement. GetBinTimes then checks that every backend reports the same
 * bin edges and caches those edges along with each bin's start time in seconds. GetMeasurementData
 * depends on that cache and plots either raw counts or g(2), according to Normalization.
 * ExportMainData writes a tab-separated table with counts, g(2) and normalization columns for each
 * histogram.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using HistogramNormalization = LorbeLix.Primitives.HistogramNormalization;

namespace LorbeLix.Measurements;

public class HistogramLogBinsMeasurement : MultiChannelGroupMeasurement<HistogramLogBinsMeasurement.HistogramLogBinsConfiguration, HistogramLogBins>
{
	public const string XTitle = "Time differences";

	public const string YTitle = "Counts/bin";

	public const string YTitleDegreeOfCoherence = "Normalized correlation g(2)";

	public const string YTitleNormalization = "Calculated normalization for each bin";

	/// <summary>
	/// These are the bin edges in picoseconds shared by all backends; export treats Length - 1 of
	/// them as bins.
	/// </summary>
	private long[]? _binEdges;

	/// <summary>
	/// Holds the left edge of each bin in seconds, used as the x values of every line series.
	/// </summary>
	private double[]? _binStartsSeconds;


	protected override HistogramLogBins InstantiateSingleBackendMeasurement(MeasurementChannelList channelGroup)
	{
		// Start and stop are converted from picoseconds to seconds and passed as base-10
		// exponents. With the defaults, 1000 ps becomes 1e-9 s, or -9, and 1e9 ps becomes 1e-3 s,
		// or -3, so 100 bins span six decades.
		var xStart = Math.Log10(this.Configuration.HistogramStart.Value * 1e-12);
		var xStop = Math.Log10(this.Configuration.HistogramStop.Value * 1e-12);
		var startChannelBackendNumber = channelGroup.Channels.Items[0].BackendChannelNumber;
		var clickChannelBackendNumber = channelGroup.Channels.Items[1].BackendChannelNumber;
		// The click channel (group index 1) is passed before the start channel (index 0).
		var histogram = new HistogramLogBins(
			this.SyncedTimeTagger,
			clickChannelBackendNumber,
			startChannelBackendNumber,
			xStart, xStop,
			this.Configuration.NCounts.Value);
		return histogram;
	}

	protected override void InstantiateBackendMeasurement()
	{
		base.InstantiateBackendMeasurement();
		// The local names shadow the fields, hence the explicit this. assignments. This call must
		// follow the base call so that BackendMeasurements is already filled.
		var (_binEdges, _binStartsSeconds) = GetBinTimes();
		this._binEdges = _binEdges;
		this._binStartsSeconds = _binStartsSeconds;
	}

	protected override IReadOnlyList<MeasurementData> GetMeasurementData()
	{
		var measurementDataList = new List<MeasurementData>();
		for (var i = 0; i < this.BackendMeasurements.Count; i++)
		{
			var data = this.BackendMeasurements[i].getDataObject();
			// Any value other than None or DegreeOfCoherence throws; Validate maps CountDensity to
			// None beforehand.
			var y = this.Configuration.Normalization switch
			{
				HistogramNormalization.None => Array.ConvertAll(data.getCounts(), x => (double)x),
				HistogramNormalization.DegreeOfCoherence => data.getG2(),
				_ => throw Checker.NewWrongPlaceException()
			};
			// A series is named only when there are several histograms, and the export header uses
			// a null name to choose the plain column titles.
			string? name = (this.BackendMeasurements.Count > 1) ? this.MeasurementNames[i] : null;
			var lineSeries = new XyDataSeries<double, double>(this._binStartsSeconds, y) { SeriesName = name, };
			measurementDataList.Add(new MeasurementData
			{
				BackendData = (_binEdges, data),
				DataSeries = [lineSeries],
				Name = name
			});
		}
		return measurementDataList;
	}

	protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
	{
		var header = $"\"{XTitle} (ps)\"";

		foreach (var measurementData in dataList)
		{
			if (measurementData.Name is null)
			{
				header += $"\t\"{YTitle}\"\t\"{YTitleDegreeOfCoherence}\"\t\"{YTitleNormalization}\"";
				continue;
			}
			header += $"\t\"{measurementData.Name} (Counts/bin)\"\t\"{measurementData.Name} " + $"({YTitleDegreeOfCoherence})\"\t\"{measurementData.Name} ({YTitleNormalization})\"";
		}
		writer.WriteLine(header);

		// The x column comes from the first entry alone, which holds because GetBinTimes rejected
		// any unequal edges.
		var (xValues, _) = ((ValueTuple<long[], HistogramLogBinsData>)dataList[0].BackendData);
		var histograms = dataList.Select(d => d.BackendData).Cast<ValueTuple<long[], HistogramLogBinsData>>().Select(x => x.Item2).Select(d => (d.getCounts(), d.getG2(), d.getG2Normalization())).ToArray();
		// Each row holds a left edge followed by three values per histogram. The final edge goes
		// alone on the last line, so edges [a, b, c] give rows for a and b and then a line holding
		// only c.
		var n = xValues.Length - 1;
		for (var i = 0; i < n; i++)
		{
			writer.Write(xValues[i]);
			foreach (var (y0, y1, y2) in histograms)
			{
				writer.Write('\t');
				writer.Write(y0[i]);
				writer.Write('\t');
				writer.Write(y1[i]);
				writer.Write('\t');
				writer.Write(y2[i]);
			}
			writer.WriteLine();
		}
		writer.WriteLine(xValues.Last());
	}

	/// <summary>
	/// The first backend's edges become the reference and must have at least two entries; any later
	/// mismatch throws InvalidOperationException. With no backends, both returned elements are
	/// null.
	/// </summary>
	private (long[], double[]) GetBinTimes()
	{
		long[]? result = null;
		foreach (var histogram in this.BackendMeasurements)
		{
			if (result is null)
			{
				result = histogram.getBinEdges();
				Checker.MustBe(result.Length >= 2, "binEdges.Length >= 2");
			}
			else
			{
				if (!result.AsSpan().SequenceEqual(histogram.getBinEdges()))
				{
					throw new InvalidOperationException("Got unequal bin edges for HistogramLogBinsMeasurement.");
				}
			}
		}
		// Drops the last edge and converts to seconds, so [10, 100, 1000] ps gives [1e-11, 1e-10]
		// s.
		var x = result != null ? result.SkipLast(1).Select(e => e * 1e-12).ToArray() : null;
		return (result!, x!);
	}

	public class HistogramLogBinsConfiguration : Configuration
	{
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
		public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with { CanAddChannelGroups = true, MinChannelCount = 2 };

		[DisplayName("Histogram start")]
		[Display(Order = 100)]
		public NumericParameter<long> HistogramStart { get; set; }

		[DisplayName("Histogram stop")]
		[Display(Order = 100)]
		public NumericParameter<long> HistogramStop { get; set; }

		[DisplayName("Number of bins")]
		public NumericParameter<int> NCounts { get; set; }

		HistogramNormalization _normalization;
		[DisplayName("Normalization")]
		[PresentationParameter]
		[Category("Display")]
		public HistogramNormalization Normalization
		{
			get => this._normalization;
			set => this.NotifyPropertyChanged(ref this._normalization, value);
		}

		public HistogramLogBinsConfiguration()
		{
			this.Name = "Logarithmic Histogram";
			// Start and stop range from 1 ps to 1e18 ps, with defaults of 1 ns and 1 ms.
			this.HistogramStart = new NumericParameter<long>(1000L, 1L, 1_000_000_000_000_000_000L) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };
			this.HistogramStop = new NumericParameter<long>(1_000_000_000L, 1L, 1_000_000_000_000_000_000L) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };
			this.NCounts = new NumericParameter<int>(100, 1, 1_000);
			this.ChannelGroupsList = new[] { this.CreateChannelGroup() };
			this.Normalization = Primitives.HistogramNormalization.DegreeOfCoherence;
			var t = typeof(HistogramLogBinsMeasurement);
			this.IsXAxisLogarithmic = Measurements.Base.ChartFeatureMatrix.IsFeatureOnByDefault(t, ChartFeature.X);
			this.IsYAxisLogarithmic = Measurements.Base.ChartFeatureMatrix.IsFeatureOnByDefault(t, ChartFeature.Y);
		}

		protected sealed override MeasurementChannelList CreateChannelGroup()
		{
			return new MeasurementChannelList
			{
				ChannelsList = new[] { new MeasurementChannel("Start Channel", true), new MeasurementChannel("Click Channel", true) }
			};
		}

		protected override void Validate()
		{
			base.Validate();
			// CountDensity is replaced with None and a warning is shown, because the switch in
			// GetMeasurementData would otherwise throw.
			if (this.Normalization == HistogramNormalization.CountDensity)
			{
				this.Normalization = Primitives.HistogramNormalization.None;
				Primitives.Interactions.MessagingInteractions.ShowASubtleNotification($"Parameter 'Normalization' of the measurement '{this.Name}' had the value 'Count density' which is not supported any longer. Replaced with the value 'None'.",
					severity: Primitives.NotificationSeverity.Warning);
			}
		}
	}
}
