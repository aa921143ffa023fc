/*
 * Builds a two-dimensional time-difference histogram on a synchronized time tagger, using one
 * start channel and two stop channels, each stop axis with its own bin width and bin count.
 * InstantiateBackendMeasurement creates a single backend Histogram2D from the configuration.
 * GetMeasurementData reads that backend's two index arrays and its count matrix, transposes the
 * counts, and wraps them in a heatmap series scaled from picoseconds to seconds. It also keeps the
 * raw tuple, which ExportMainData unpacks and writes under "#" header lines. The configuration
 * addresses the start, X stop and Y stop channels by positions 0, 1 and 2.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Extensions;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class Histogram2DMeasurement : Measurement<Histogram2DMeasurement.Histogram2DConfiguration, Histogram2D>
{
	public const string XTitle = "Time differences - Stop channel X";

	public const string YTitle = "Time differences - Stop channel Y";

	/// <summary>
	/// Replaced on every GetMeasurementData call, so it holds only the series from the latest read.
	/// </summary>
	private UniformHeatmapDataSeries<double, double, int>? _lastHeatmapDataSeries;

	protected override void InstantiateBackendMeasurement()
	{
		// Exactly one backend is created, and both GetMeasurementData and ExportMainData read
		// index 0 only. Channel order is start, stop X, stop Y, and the bin widths go to the
		// backend in picoseconds as configured.
		this.BackendMeasurements = new[]
		{
			new Histogram2D(
				this.SyncedTimeTagger,
				this.Configuration.StartChannel.BackendChannelNumber,
				this.Configuration.StopChannel1.BackendChannelNumber,
				this.Configuration.StopChannel2.BackendChannelNumber,
				this.Configuration.BinWidth1.Value,
				this.Configuration.BinWidth2.Value,
				this.Configuration.NCounts1.Value,
				this.Configuration.NCounts2.Value),
		};
	}

	protected override IReadOnlyList<MeasurementData> GetMeasurementData()
	{
		var xAxis = this.BackendMeasurements[0].getIndex_1();
		var yAxis = this.BackendMeasurements[0].getIndex_2();
		var counts = this.BackendMeasurements[0].getData();

		// The transposed matrix replaces counts, so the heatmap and the exported tuple both use
		// the transposed orientation.
		counts = counts.GetTransposed();

		// A uniform series needs only an origin and a step per axis: the smallest index value and
		// the configured bin width, each times 1e-12 to convert picoseconds to seconds. For
		// example, a 10 ps bin width gives a step of 1e-11 s.
		this._lastHeatmapDataSeries = new UniformHeatmapDataSeries<double, double, int>(
			counts,
			xAxis.Min() * 1e-12,
			this.Configuration.BinWidth1.Value * 1e-12,
			yAxis.Min() * 1e-12,
			this.Configuration.BinWidth2.Value * 1e-12);
		return new[]
		{
			new MeasurementData
			{
				// ExportMainData casts this value back to (long[], long[], int[,]), so any other
				// shape makes that cast throw InvalidCastException.
				BackendData = (xAxis, yAxis, counts),
				DataSeries = new IDataSeries[] { this._lastHeatmapDataSeries },
			},
		};
	}

	/// <summary>
	/// Writes one bracketed, comma-separated line per index of the first dimension, with each value
	/// formatted by ToMetricString("F10").
	/// </summary>
	private static string GetDataString(int[,] data)
	{
		var sb = new StringBuilder();
		for (var i = 0; i < data.GetLength(0); i++)
		{
			sb.AppendLine($"[{string.Join(", ", data.GetRow(i).Select(d => d.ToMetricString("F10")))}]");
		}

		return sb.ToString();
	}

	protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
	{
		var (xAxis, yAxis, counts) = (ValueTuple<long[], long[], int[,]>)dataList[0].BackendData;
		// The axis labels come from the channels' descriptions rather than from the XTitle and
		// YTitle constants.
		var xTitle = this.Configuration.StopChannel1.GetDescription();
		var yTitle = this.Configuration.StopChannel2.GetDescription();
		var comments = string.Join(Environment.NewLine,
			[
				$"# X-axis: stop channel X: {xTitle} (ps)",
				$"# Y-axis: stop channel Y: {yTitle} (ps)",
				"# Z-axis: counts",
			]);
		writer.WriteLine(comments);
		// The blank line separates the "#" comment block from the data that Exporter writes.
		writer.WriteLine();
		Exporter.ExportBackendData(writer, xAxis, yAxis, counts);
	}

	public class Histogram2DConfiguration : Configuration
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
		public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with { MinChannelCount = 3 };

		[Browsable(false)] [JsonIgnore] public MeasurementChannel StartChannel => this.SingleChannelGroup.Channels.Items[0];

		[Browsable(false)] [JsonIgnore] public MeasurementChannel StopChannel1 => this.SingleChannelGroup.Channels.Items[1];

		[Browsable(false)] [JsonIgnore] public MeasurementChannel StopChannel2 => this.SingleChannelGroup.Channels.Items[2];

		[DisplayName("Bin width X")]
		[Display(Order = 100)]
		public NumericParameter<long> BinWidth1 { get; set; }

		[DisplayName("Bin width Y")] public NumericParameter<long> BinWidth2 { get; set; }

		[DisplayName("Number of bins X")] public NumericParameter<int> NCounts1 { get; set; }

		[DisplayName("Number of bins Y")] public NumericParameter<int> NCounts2 { get; set; }

		public Histogram2DConfiguration()
		{
			this.Name = "Histogram 2D";
			// Defaults are 10 ps bins with 400 X bins and 300 Y bins, which covers 4000 ps by 3000
			// ps. Every width and count must be at least 1.
			this.BinWidth1 = new NumericParameter<long>(10L, 1L, long.MaxValue) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };
			this.BinWidth2 = new NumericParameter<long>(10L, 1L, long.MaxValue) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };
			this.NCounts1 = new NumericParameter<int>(400, 1, int.MaxValue);
			this.NCounts2 = new NumericParameter<int>(300, 1, int.MaxValue);
			var channels = new List<MeasurementChannel>
			{
				new MeasurementChannel("Start Channel", true),
				new MeasurementChannel("Stop Channel X", true),
				new MeasurementChannel("Stop Channel Y", true)
			};
			this.ChannelGroupsList = new[] { new MeasurementChannelList { ChannelsList = channels } };
		}

		public override string ToString()
		{
			return $"Name: {Name}, BinWidth1: {BinWidth1.Value:n0}, BinWidth2: {BinWidth2.Value:n0}, NCounts1: {NCounts1.Value:n0}, NCounts2: {NCounts2.Value:n0}";
		}
	}
}
