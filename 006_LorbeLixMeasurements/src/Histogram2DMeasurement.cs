/*
 * Builds a two-dimensional histogram of time differences between one start channel and two stop
 * channels, with stop channel X on one axis and stop channel Y on the other. One backend
 * Histogram2D is created from the single channel group. Each poll turns the backend's count
 * matrix, raw or normalized, into a uniform heatmap series and keeps the axis indexes, matrix and
 * flag as a tuple. Export unpacks that tuple and writes a three-line axis header before the grid.
 */
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Model.DataSeries.Heatmap2DArrayDataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements;

public class Histogram2DMeasurement : Measurement<
    Histogram2DMeasurement.Histogram2DConfiguration,
    ElriVik.TimeTagger.Histogram2D>
{
    public const string XTitle = "Time differences - Stop channel X";
    public const string YTitle = "Time differences - Stop channel Y";
    public const string ZTitle = "counts per bin";
    public const string ZTitleNormalized = "normalized counts";

    /// <summary>
    /// Holds the heatmap series built by the most recent GetMeasurementData call. It is replaced on
    /// every poll.
    /// </summary>
    private UniformHeatmapDataSeries<double, double, double>? _lastHeatmapDataSeries;

    /// <summary>
    /// Arguments follow the channel roles: start, stop X, stop Y, then bin width and bin count for
    /// X and then for Y. These are all read from the configuration at build time.
    /// </summary>
    protected override void InstantiateBackendMeasurement()
    {
        this.BackendMeasurements =
        [
            new ElriVik.TimeTagger.Histogram2D(
                base.SyncedTimeTagger,
                this.Configuration.StartChannel.BackendChannelNumber,
                this.Configuration.StopChannel1.BackendChannelNumber,
                this.Configuration.StopChannel2.BackendChannelNumber,
                this.Configuration.BinWidth1.Value,
                this.Configuration.BinWidth2.Value,
                this.Configuration.NCounts1.Value,
                this.Configuration.NCounts2.Value)
        ];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        var backendData = this.BackendMeasurements[0].getDataObject();
        // Index 0 gives the X bin positions and index 1 the Y bin positions, matching the
        // BinWidth1/NCounts1 and BinWidth2/NCounts2 pairs.
        long[] xData = backendData.getIndex(0);
        long[] yData = backendData.getIndex(1);
        bool normalized = this.Configuration.Normalized;
        // Both branches yield double[,]: raw counts are converted element by element, and both are
        // transposed to match the heatmap's layout. Normalized is read on every poll, so toggling
        // it changes the next result without rebuilding the backend.
        double[,] data = normalized
            ? backendData.getDataNormalized().GetTransposed()
            : backendData.getData().ConvertAllTransposed(x => (double)x);

        // The series assumes evenly spaced bins: cell i is placed at start plus i steps, with the
        // step taken from the configured bin width.
        this._lastHeatmapDataSeries = new UniformHeatmapDataSeries<double, double, double>(
            zValues: data,
            xStart: xData.Min() * 1e-12,
            xStep: this.Configuration.BinWidth1.Value * 1e-12,
            yStart: yData.Min() * 1e-12,
            yStep: this.Configuration.BinWidth2.Value * 1e-12);
        IDataSeries[] dataSeries = [this._lastHeatmapDataSeries];

        return [
            new MeasurementData
            {
                // The tuple stores the already converted matrix, so export writes exactly what was
                // charted, including the normalization chosen at poll time.
                BackendData = (xData, yData, data, normalized),
                GroupId = this.Configuration.SingleChannelGroup.Id,
                DataSeries = dataSeries
            }
        ];
    }

    protected override void ExportMainData(
        InvariantStreamWriter writer,
        IReadOnlyList<MeasurementData> dataList)
    {
        // This cast must match the tuple's element types and order from GetMeasurementData
        // exactly, or the unboxing throws InvalidCastException.
        var data = ((long[] timeStampsX, long[] timeStampsY, double[,] data, bool normalized))dataList[0].BackendData!;
        ExportMainData(
            writer,
            this.Configuration.StopChannel1.GetDescription(),
            this.Configuration.StopChannel2.GetDescription(),
            data.timeStampsX,
            data.timeStampsY,
            data.data,
            data.normalized);
    }

    /// <summary>
    /// Does the actual writing from plain values and needs no instance. The other overload only
    /// unpacks the stored tuple and channel descriptions into it.
    /// </summary>
    internal static void ExportMainData(
        InvariantStreamWriter writer,
        string stopChannel1Description,
        string stopChannel2Description,
        long[] timeStampsX,
        long[] timeStampsY,
        double[,] data,
        bool normalized)
    {
        // The Z label follows the stored flag, giving "# Z-axis: normalized counts" or "# Z-axis:
        // counts per bin".
        string header = string.Join(Environment.NewLine,
            $"# X-axis: stop channel X: {stopChannel1Description} (ps)",
            $"# Y-axis: stop channel Y: {stopChannel2Description} (ps)",
            $"# Z-axis: {(normalized ? ZTitleNormalized : ZTitle)}");
        writer.WriteLine(header);
        // The empty line separates the comment header from the table written below.
        writer.WriteLine();
        Exporter.ExportBackendData(writer, timeStampsX, timeStampsY, data);
    }

    public class Histogram2DConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                var options = base.Options;
                options = options with { IsAutosaveDataAvailable = true, IsAutosaveTimeTagsAvailable = true };
                return options;
            }
        }

        /// <summary>
        /// Only the minimum count is changed here. The three role properties index items 0 to 2 of
        /// the single group, so fewer channels would fail there.
        /// </summary>
        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with
        {
            MinChannelCount = 3,
        };

        /// <summary>
        /// Roles are purely positional, matching the order in which the constructor adds the
        /// channels.
        /// </summary>
        [Browsable(false)]
        [JsonIgnore]
        public MeasurementChannel StartChannel => base.SingleChannelGroup.Channels.Items[0];

        [Browsable(false)]
        [JsonIgnore]
        public MeasurementChannel StopChannel1 => base.SingleChannelGroup.Channels.Items[1];

        [Browsable(false)]
        [JsonIgnore]
        public MeasurementChannel StopChannel2 => base.SingleChannelGroup.Channels.Items[2];

        [DisplayName("Bin width X")]
        [Display(Order = 100)]
        public NumericParameter<long> BinWidth1 { get; set; }
        [DisplayName("Bin width Y")]
        public NumericParameter<long> BinWidth2 { get; set; }
        [DisplayName("Number of bins X")]
        public NumericParameter<int> NCounts1 { get; set; }
        [DisplayName("Number of bins Y")]
        public NumericParameter<int> NCounts2 { get; set; }
        /// <summary>
        /// Marked as a display parameter. Only GetMeasurementData reads it, and the setter raises a
        /// change notification.
        /// </summary>
        private bool _normalized;
        [DisplayName("Normalized")]
        [PresentationParameter]
        [Category("Display")]
        public bool Normalized
        {
            get => _normalized;
            set => this.NotifyPropertyChanged(ref _normalized, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Histogram 2D";

        /// <summary>
        /// Defaults are 10 ps bins with 400 X bins and 300 Y bins, giving spans of 4000 ps by 3000
        /// ps.
        /// </summary>
        public Histogram2DConfiguration()
        {
            this.Normalized = false;
            this.BinWidth1 = new(10, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico
            };
            this.BinWidth2 = new(10, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico
            };
            this.NCounts1 = new(400, 1, int.MaxValue);
            this.NCounts2 = new(300, 1, int.MaxValue);
            var channels = new List<MeasurementChannel>()
            {
                new("Start Channel", true),
                new("Stop Channel X", true),
                new("Stop Channel Y", true),
            };
            this.ChannelGroupsList = [new MeasurementChannelList
            {
                ChannelsList = channels
            }];
        }

        /// <summary>
        /// Normalized is left out because it affects only how results are displayed and exported.
        /// </summary>
        public override string ToString()
        {
            return $"Name: {this.Name}, " +
                $"BinWidth1: {this.BinWidth1.Value:n0}, BinWidth2: {this.BinWidth2.Value:n0}, NCounts1: {this.NCounts1.Value:n0}, NCounts2: {this.NCounts2.Value:n0}";
        }
    }
}
