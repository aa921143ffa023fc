/*
 * Reads the average count rate of each channel in the single channel group from one backend
 * Countrate object. The rates are shown as one uniform series and written as a two-line text
 * export that also serves autosave. Channel numbers are collected in group order when the backend
 * is created, and the export labels them from MainChannelsAtStart.
 */
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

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
                // Unlike the counter, both data autosave and time-tag autosave are offered.
                var options = base.Options;
                options = options with { IsAutosaveDataAvailable = true, IsAutosaveTimeTagsAvailable = true };
                return options;
            }
        }

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with
            { CanAddChannels = true, RequireDistinctChannels = true };

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => YTitle;

        public CountrateConfiguration()
        {
            // A single channel group, read later through SingleChannelGroup.
            ChannelGroupsList = [new MeasurementChannelList()];
        }

        public override string ToString()
        {
            return $"Name: {Name}";
        }
    }

    protected override void InstantiateBackendMeasurement()
    {
        var testsignalInt =
            (from ch in Configuration.SingleChannelGroup.Channels.Items
                select ch.BackendChannelNumber).ToArray();

        var channels = string.Join("\n", 
            from ch in Configuration.SingleChannelGroup.Channels.Items
            select $"  {ch.ToDebugString()}");

        _logger.LogDebug("new Countrate(\n{channels})", channels);
        // The Countrate object needs only the tagger and the channel list; there are no bin
        // settings.
        BackendMeasurements = [new Countrate(SyncedTimeTagger, testsignalInt)];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        // getData yields one average rate per channel, and the same array serves as both the chart
        // series and the exported data.
        var dataObject = BackendMeasurements[0].getData();
        var dataSeries = new UniformXyDataSeries<double>(dataObject);

        return
        [
            new MeasurementData
            {
                BackendData = dataObject,
                GroupId = Configuration.SingleChannelGroup.Id,
                DataSeries = [dataSeries],
            }
        ];
    }

    protected override object? GetMonitorDataObjects()
    {
        return null;
    }

    // We use the same path for measurement export and autosave, so no point in splitting these modes
    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        // The direct cast relies on BackendData being the double array stored by
        // GetMeasurementData. With channels A and B the output is one quoted header line and one
        // line of two tab-separated rates.
        var data = (double[])dataList[0].BackendData;

        // Compose header
        writer.WriteLine(string.Join('\t',
            from k in Enumerable.Range(0, MainChannelsAtStart.Count)
            select $@"""Channel {MainChannelsAtStart.GetChannelDescription(k)} (counts/s)"""));

        // Exporting as line - otherwise, we'd have to export in a more complex format with value-time pairs
        writer.WriteLine(string.Join('\t', data.Select(d => d.ToString(CultureInfo.InvariantCulture))));
    }
}
