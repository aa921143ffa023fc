/*
 * Builds a backend gated channel from three channels in a fixed role order: input, gate start,
 * gate stop. The configuration pre-creates these three named slots and requires at least three
 * channels. Every head index resolves to the backend's one output channel.
 */
using DynamicData;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using System.ComponentModel;
using System.Text.Json.Serialization;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public sealed class GatedChannelProcessor : Processor<GatedChannelProcessor.GatedChannelConfiguration, GatedChannel>
{
    /// <summary>
    /// Parameters come from channels across all groups, while creation reads only the single group.
    /// </summary>
    protected override IEnumerable<object?> GetCreateBackendChannelParameters() => Configuration.AllChannels.Items;

    protected override GatedChannel CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        var channels = Configuration.SingleChannelGroup.Channels.Items;
        // Roles are fixed by position 0, 1 and 2: reordering the list swaps roles, and fewer than
        // three items throws.
        MeasurementChannel inputChan = channels[0], gateStartChan = channels[1], gateStopChan = channels[2];
        
        return new GatedChannel(metaTimeTagger.Device, inputChan.BackendChannelNumber, gateStartChan.BackendChannelNumber, gateStopChan.BackendChannelNumber);
    }

    public override int GetActualChannelNumber(int headIndex) => BackendProcessor.getChannel();

    public class GatedChannelConfiguration : ProcessorConfiguration
    {
        public GatedChannelConfiguration()
        {
            List<MeasurementChannel> channels =
            [
                new("Input Channel", true),
                new("Gate start channel", true),
                new("Gate stop channel", true),
            ];
            
            ChannelGroupsList = [new MeasurementChannelList { ChannelsList = channels }];
        }

        /// <summary>
        /// A minimum of three matches the three indices read in CreateBackendChannel.
        /// </summary>
        [JsonIgnore] public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with { MinChannelCount = 3 };

        [JsonIgnore] [Browsable(false)] public override string DisplayTypeName => "Gated channel";
    }
}
