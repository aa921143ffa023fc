/*
 * Merges several input channels into one backend combiner channel exposed as a single head. The
 * configuration requires at least two distinct channels in one group, and the backend receives
 * their channel numbers in list order.
 */
using JetBrains.Annotations;
using LorbeLix.Instruments;
using System.ComponentModel;
using System.Text.Json.Serialization;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;
using CombTimeTagger = ElriVik.TimeTagger.Combiner;

namespace LorbeLix.Measurements;

public sealed class CombinerProcessor : Processor<CombinerProcessor.CombinerConfiguration, CombTimeTagger>
{
    /// <summary>
    /// The channel items themselves are the creation parameters.
    /// </summary>
    protected override IEnumerable<object?> GetCreateBackendChannelParameters() => Configuration.SingleChannelGroup.Channels.Items;

    protected override CombTimeTagger CreateBackendChannel(MetaTimeTagger metaTimeTagger) => new(
        metaTimeTagger.Device, Configuration.SingleChannelGroup.Channels.Items.Select(ch => ch.BackendChannelNumber).ToArray()
    );

    /// <summary>
    /// Every head index maps to the combiner's one channel; headIndex is not used.
    /// </summary>
    public override int GetActualChannelNumber(int headIndex) => BackendProcessor.getChannel();

    public class CombinerConfiguration : ProcessorConfiguration
    {
        public CombinerConfiguration() => ChannelGroupsList = [new MeasurementChannelList()];

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with { CanAddChannels = true, MinChannelCount = 2, RequireDistinctChannels = true };

        [JsonIgnore]
        [Browsable(false)]
        public override string DisplayTypeName => "Combiner";
    }
}
