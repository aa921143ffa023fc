/*
 * Runs a multi-channel frequency counter on the time tagger and turns its per-channel results into
 * chart series and an exported table. InstantiateBackendMeasurement builds one backend counter
 * from the configuration's channels and acquisition parameters. GetMeasurementData later reads
 * that counter's data object, picks frequency, cycles per sampling interval or phase by display
 * mode, and passes the matrix to ConvertMatrixToDataSeries, which makes one series per channel
 * row. Export ignores the display mode and writes every quantity. The nested configuration holds
 * both acquisition parameters and display settings read at plot time.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public sealed class FrequencyCounterMeasurement
	: Measurement<FrequencyCounterMeasurement.FrequencyCounterConfiguration, FrequencyCounter>
{
	public const string XTitle = "Time";
	public const string YTitleFrequency = "Frequency (Hz)";
	public const string YTitlCyclesPerSamplingInterval = "Cycles per sampling interval";
	public const string YTitlePhase = "Phase";
	
	/// <summary>
	/// The channel order here fixes the row order of every backend matrix, which later code labels
	/// by index through MainChannelsAtStart.
	/// </summary>
	protected override void InstantiateBackendMeasurement()
	{
		var channels = Configuration.SingleChannelGroup.Channels.Items.Select(ch => ch.BackendChannelNumber).ToArray();

		BackendMeasurements =
		[
			new FrequencyCounter(SyncedTimeTagger,
			                     channels,
			                     Configuration.SamplingInterval.Value,
			                     Configuration.FittingWindow.Value,
			                     Configuration.NValues.Value)
		];
	}

	protected override IReadOnlyList<MeasurementData> GetMeasurementData()
	{
		var backendData = BackendMeasurements[0].getDataObject();
		
		// Scales each time value by 1e-12, so a value of 10_000_000_000 (the default sampling
		// interval, in picoseconds) plots at 0.01.
		var t = Array.ConvertAll(backendData.getTime(), x => x * 1e-12);
		
		double[,] displayedData;
		
		// Select the data to display
		if (Configuration.DisplayMode == FrequencyCounterDisplayMode.Frequency) 
		{
			displayedData = backendData.getFrequency();
		}
		else if (Configuration.DisplayMode == FrequencyCounterDisplayMode.CyclesPerSamplingInterval)
		{
			displayedData = backendData.getFrequency(-1);
		} 
		else if (Configuration.DisplayMode == FrequencyCounterDisplayMode.Phase)
		{
			// ReferenceFrequency is read here at plot time, so changing it or DisplayMode reshapes
			// the chart without rebuilding the backend counter.
			displayedData = backendData.getPhase(Configuration.ReferenceFrequency);
		} 
		else 
		{
			// An empty 0×0 matrix makes ConvertMatrixToDataSeries produce no series, so an unknown
			// mode shows an empty chart.
			Checker.ShouldNotBeHere();
			displayedData = new double[0, 0];
		}
		
		var dataSeries = ConvertMatrixToDataSeries(t, displayedData);
		
		return [new MeasurementData { BackendData = backendData, DataSeries = dataSeries }];
	}

	protected override object GetMonitorDataObjects() => null;

	private List<IDataSeries> ConvertMatrixToDataSeries<T>(double[] timeStamps, T[,] data) where T : IComparable
	{
		var dataSeriesList = new List<IDataSeries>();
		// Without time stamps there is nothing to plot, so no series are built even if data has
		// rows.
		if (timeStamps.Length == 0) return dataSeriesList;

		// Row i is channel i, and each row must be as long as timeStamps for the series to pair
		// up.
		for (int i = 0; i < data.GetLength(0); i++)
		{
			var xyDataSeries = new XyDataSeries<double, T>(timeStamps, data.GetRow(i));
			xyDataSeries.SeriesName = MainChannelsAtStart.GetChannelDescription(i);
			var ds = xyDataSeries;
			dataSeriesList.Add(ds);
		}

		return dataSeriesList;
	}

	protected override void ExportMainData(InvariantStreamWriter writer, 
	                                       IReadOnlyList<MeasurementData> dataList)
	{
		// Headers are grouped by quantity, then by channel, so 2 channels give 2 + 4×2 = 10
		// headers; this order must match the column order passed to ExportTable below.
		var headers = new List<string>(2) { "Index", XTitle };
		var numChannels = MainChannelsAtStart.Count;
		
		string[] labels = ["Period count", YTitlePhase, "Frequency", "Frequency instantaneous"];
		
		foreach (var baseName in labels)
		{
			for (int i = 0; i < numChannels; i++)
			{
				headers.Add($"{baseName}, channel {MainChannelsAtStart.GetChannelDescription(i)}");
			}
		}

		// Export always uses the full backend data object, whatever DisplayMode shows, and writes
		// raw unscaled time values.
		var ourData = (FrequencyCounterData)dataList[0].BackendData!;

		ExportMainData(writer,
		               headers,
		               ourData.getIndex(),
		               ourData.getTime(),
		               ourData.getPeriodsCount(),
		               ourData.getPhase(),
		               ourData.getFrequency(),
		               ourData.getFrequencyInstantaneous());
	}

	internal static void ExportMainData(InvariantStreamWriter writer, IList<string> headers,
	                                    long[] index, long[] time,
	                                    long[,] periodsCount, double[,] phase, double[,] frequency,
	                                    double[,] frequencyInstantaneous)
	{
		// The three double matrices use the "F12" format, i.e. twelve digits after the decimal
		// point.
		Exporter.ExportTable(writer, headers, [
			index, time, periodsCount, (phase, "F12"), (frequency, "F12"), (frequencyInstantaneous, "F12")
		]);
	}

	public class FrequencyCounterConfiguration : Configuration
	{
		private FrequencyCounterDisplayMode _displayMode;
		private double _referenceFrequency;

		/// <summary>
		/// Excluded from JSON because both option sets are derived from the base options on every
		/// read.
		/// </summary>
		[JsonIgnore]
		public override ConfigurationOptions Options => base.Options with { ShowReferenceClockUi = true };

		[JsonIgnore]
		public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with { CanAddChannels = true };

		[DisplayName("Sampling interval")]
		[Description("The sampling interval in picoseconds")]
		public NumericParameter<long> SamplingInterval { get; set; }

		[DisplayName("Fitting window")]
		[Description("Time tags within this range around a sampling point are fitted for phase calculation")]
		public NumericParameter<long> FittingWindow { get; set; }

		[DisplayName("Max sampling points")]
		[Description("Maximum number of sampling points to store")]
		public NumericParameter<int> NValues { get; set; }

		[DisplayName("Display mode")]
		[PresentationParameter]
		[Category("Display")]
		public FrequencyCounterDisplayMode DisplayMode
		{
			get => _displayMode;
			set => NotifyPropertyChanged(ref _displayMode, value);
		}

		[DisplayName("Reference frequency")]
		[PresentationParameter]
		[Category("Display")]
		public double ReferenceFrequency
		{
			get => _referenceFrequency;
			set => NotifyPropertyChanged(ref _referenceFrequency, value);
		}

		/// <summary>
		/// Both the sampling interval and the fitting window default to 10_000_000_000 ps, i.e. 10
		/// ms.
		/// </summary>
		public FrequencyCounterConfiguration()
		{
			Name = "Frequency counter trace";

			SamplingInterval = new NumericParameter<long>(10_000_000_000L, 1)
			{
				Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico,
			};
			FittingWindow = new NumericParameter<long>(10_000_000_000L, 1)
			{
				Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico,
			};
			NValues = new NumericParameter<int>(1000, 1);

			ChannelGroupsList = [new MeasurementChannelList()];
		}

		public override string ToString()
		{
			// "n0" adds group separators by the current culture, e.g. 1,000 for the default
			// NValues under an English culture.
			return $"Name: {Name}, NCounts: {NValues.Value:n0}";
		}
	}
}
