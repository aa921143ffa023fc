/*
 * Configures and runs a counter time trace on the time tagger. The configuration holds the bin
 * width, the bin count and a display-only normalisation flag. InstantiateBackendMeasurement builds
 * one Counter from the single channel group, GetMeasurementData takes a data object snapshot from
 * it, and ExportMainData writes that snapshot as a table. The export labels its columns from
 * MainChannelsAtStart, so they follow the channels present when the run started.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public sealed class CounterMeasurement : Measurement<CounterMeasurement.CounterConfiguration, Counter>
{
    public const string XTitle = "Time";
    public const string YTitle = "Counts per bin";
    public const string YTitleNormalized = "Count rate";

    public class CounterConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                // Starts from the base options and switches on only time-tag autosave; every other
                // flag keeps its base value.
                var options = base.Options;
                options = options with { IsAutosaveTimeTagsAvailable = true };
                return options;
            }
        }

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with
            { CanAddChannels = true, RequireDistinctChannels = true };

        [DisplayName("Bin width")]
        [Display(Order = 100)]
        public NumericParameter<long> BinWidth { get; set; }

        [DisplayName("Number of bins")]
        public NumericParameter<int> NCounts { get; set; }

        [DisplayName("Normalized (counts/s)")]
        [PresentationParameter]
        [Category("Display")]
        public bool Normalized
        {
            get;
            set => NotifyPropertyChanged(ref field, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Counter time trace";

        public CounterConfiguration()
        {
            // Defaults to 10000000000 with the p unit factor and accepts values from 1 up to
            // long.MaxValue.
            BinWidth = new NumericParameter<long>(10000000000, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico
            };

            NCounts = new NumericParameter<int>(1000, 1, int.MaxValue);
            Normalized = false;
            // Exactly one channel group is created; all later code reaches it through
            // SingleChannelGroup.
            ChannelGroupsList = [new MeasurementChannelList()];
        }

        public override string ToString()
        {
            return $"Name: {Name}, BinWidth: {BinWidth.Value:n0}, NCounts: {NCounts.Value:n0}";
        }
    }

    protected override void InstantiateBackendMeasurement()
    {
        // Backend channel numbers are taken in the group's list order, and the Counter's
        // per-channel rows follow that order.
        var testsignalInt =
            (from ch in Configuration.SingleChannelGroup.Channels.Items
                select ch.BackendChannelNumber).ToArray();

        var channels = string.Join("\n", 
            from ch in Configuration.SingleChannelGroup.Channels.Items
            select $"  {ch.ToDebugString()}");

        _logger.LogDebug("new Counter(\n{channels})", channels);
        // Only one backend Counter exists, so every later access reads index 0.
        BackendMeasurements = [new Counter(SyncedTimeTagger, testsignalInt, Configuration.BinWidth.Value,
            Configuration.NCounts.Value)];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        return
        [
            new MeasurementData
            {
                // The whole data object is kept as BackendData and no chart series are built here,
                // so the series list is left empty.
                BackendData = BackendMeasurements[0].getDataObject(),
                GroupId = Configuration.SingleChannelGroup.Id,
                DataSeries = new List<IDataSeries>(),
            }
        ];
    }

    protected override object? GetMonitorDataObjects()
    {
        return null;
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        // Anything other than CounterData in the first entry is treated as an internal error.
        var backendData = dataList[0].BackendData as CounterData ?? throw Checker.NewWrongPlaceException();
        
        // For two channels A and B the header becomes Time (ps), then two count-rate columns, then
        // two counts-per-bin columns, five in all. This matches the order of the index, normalised
        // data and raw data passed to ExportTable.
        List<string> colNames = ["Time (ps)"];
        var channels = MainChannelsAtStart.Count;
        string[] quantities = ["Count rate (counts/s)", YTitle];
        foreach (var quantity in quantities)
            for (var k = 0; k < channels; ++k)
                colNames.Add($"{quantity}, channel {MainChannelsAtStart.GetChannelDescription(k)}");

        Exporter.ExportTable(writer, colNames,
            backendData.getIndex(), backendData.getDataNormalized(), backendData.getData());
    }
}
