/*
 * Measures the average count rate of each selected channel on the synced time tagger. The
 * configuration turns on autosave, lets channels be added and keeps one channel group.
 * InstantiateBackendMeasurement builds one Countrate backend, GetMeasurementData turns its double
 * array into a uniform chart series, and ExportMainData writes that array as a header line and a
 * value line.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class CountrateMeasurement : Measurement<CountrateMeasurement.CountrateConfiguration, Countrate>
{
    public const string YTitle = "Average count rate";

    public class CountrateConfiguration : Configuration
    {
        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                // Sets IsAutosaveAvailable on the options value returned by base.Options before
                // handing it out.
                var optionsCopy = base.Options;
                optionsCopy.IsAutosaveAvailable = true;
                return optionsCopy;
            }
        }

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
        {
            get { return base.ChannelOptions with { CanAddChannels = true }; }
        }

        public CountrateConfiguration()
        {
            // The default name reuses the chart title constant.
            Name = YTitle;
            ChannelGroupsList = [new MeasurementChannelList()];
        }

        public override string ToString()
        {
            return "Name: " + Name;
        }
    }

    protected override void InstantiateBackendMeasurement()
    {
        var backendChannels = Configuration.SingleChannelGroup.Channels.Items
            .Select(ch => ch.BackendChannelNumber)
            .ToArray();
        var backendChannelMap = string.Join("\n", Configuration.SingleChannelGroup.Channels.Items.Select(ch => "  " + ch.ToDebugString()));
        _logger.LogDebug("new Countrate(\n{channels})", backendChannelMap);

        // Countrate takes only the tagger and the channel numbers, with no bin or duration
        // settings.
        BackendMeasurements = [new Countrate(SyncedTimeTagger, backendChannels)];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        var data = BackendMeasurements[0].getData();
        // One y value per channel, in the order the channels were passed to the backend.
        var dataSeries = new UniformXyDataSeries<double>(data);
        return
        [
            new MeasurementData
            {
                BackendData = data,
                DataSeries = [dataSeries],
            }
        ];
    }

    protected override object? GetMonitorDataObjects() => null;

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        // Relies on GetMeasurementData having stored the double array from Countrate as
        // BackendData.
        var data = (double[])dataList[0].BackendData!;

        // Header line with one quoted, tab-separated column per channel captured at start.
        writer.WriteLine(
            string.Join('\t', Enumerable.Range(0, MainChannelsAtStart.Count).Select(k => $"\"Channel {MainChannelsAtStart.GetChannelDescription(k)} (counts/s)\""))
        );

        // Invariant culture keeps '.' as the decimal separator whatever the system locale, so the
        // file parses the same everywhere.
        writer.WriteLine(
            string.Join('\t', data.Select(d => d.ToString(CultureInfo.InvariantCulture)))
        );
    }
}
