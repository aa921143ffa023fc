/*
 * Builds a backend Combiner that merges every channel of the configuration's single channel group,
 * which may be extended but must hold at least two channels. The backend yields one output
 * channel, so every head index maps to that same channel.
 */
using System.Text.Json.Serialization;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public sealed class CombinerProcessor : Processor<
    CombinerProcessor.CombinerConfiguration,
    Combiner>
{
    /// <summary>
    /// The channel items themselves are handed to the base as the creation parameters.
    /// </summary>
    protected override IEnumerable<object> GetCreateBackendChannelParameters() 
        => Configuration.SingleChannelGroup.Channels.Items;

    protected override Combiner CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        int[] channelNumbers = Configuration.SingleChannelGroup.Channels.Items
            .Select(ch => ch.BackendChannelNumber)
            .ToArray();

        return new Combiner(metaTimeTagger.Device, channelNumbers);
    }

    public override int GetActualChannelNumber(int headIndex)
        => BackendProcessor.getChannel();

    public class CombinerConfiguration : ProcessorConfiguration
    {
        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
            => base.ChannelOptions with { CanAddChannels = true, MinChannelCount = 2 };

        public CombinerConfiguration()
        {
            Name = "Combiner";

            ChannelGroupsList = [new MeasurementChannelList()];
        }
    }
}
