/*
 * Creates a backend GatedChannel from three channels taken by position: the input channel, the
 * gate start channel and the gate stop channel. The gated output is the backend's single channel,
 * which is returned for every head index.
 */
using System.Text.Json.Serialization;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public sealed class GatedChannelProcessor : Processor<
    GatedChannelProcessor.GatedChannelConfiguration,
    GatedChannel>
{
    protected override IEnumerable<object> GetCreateBackendChannelParameters()
        => Configuration.AllChannels.Items;

    protected override GatedChannel CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        // Items 0, 1 and 2 are read by position, so the constructor order fixes the role of each
        // channel. A MinChannelCount of 3 keeps these indices filled.
        MeasurementChannel startChannel = Configuration.SingleChannelGroup.Channels.Items[0];
        MeasurementChannel startGateChannel = Configuration.SingleChannelGroup.Channels.Items[1];
        MeasurementChannel stopGateChannel = Configuration.SingleChannelGroup.Channels.Items[2];

        return new GatedChannel(metaTimeTagger.Device,
            startChannel.BackendChannelNumber,
            startGateChannel.BackendChannelNumber,
            stopGateChannel.BackendChannelNumber);
    }

    public override int GetActualChannelNumber(int headIndex)
        => BackendProcessor.getChannel();

    public class GatedChannelConfiguration : ProcessorConfiguration
    {
        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
            => base.ChannelOptions with { MinChannelCount = 3 };

        public GatedChannelConfiguration()
        {
            Name = "Gated channel";

            List<MeasurementChannel> channelsList =
            [
                new("Input Channel", true),
                new("Gate start channel", true),
                new("Gate stop channel", true)
            ];

            ChannelGroupsList =
            [
                new MeasurementChannelList
                {
                    ChannelsList = channelsList,
                }
            ];
        }
    }
}
