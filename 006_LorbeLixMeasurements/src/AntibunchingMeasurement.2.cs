/*
 * Presets a correlation measurement, marked with the Simulation attribute, under a fixed name and
 * a bin width of 10000. It fills the first channel group's two slots with two channels looked up
 * by id in the channel pool.
 */
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Measurements;

[Simulation]
public sealed class AntibunchingMeasurement : CorrelationMeasurement
{
    private sealed class AntibunchingConfiguration : CorrelationConfiguration
    {
        public AntibunchingConfiguration()
        {
            Name = "Bidirectional Histogram Antibunching";
            BinWidth.Value = 10000;
            var pool = Locator.Current.GetService<ChannelPool>().NotNull();
            ChannelGroups.Items[0].Channels.Items[0].Channel = pool.AvailableChannels.Get("id-v-antibunching-detector-1");
            ChannelGroups.Items[0].Channels.Items[1].Channel = pool.AvailableChannels.Get("id-v-antibunching-detector-2");
        }
    }
}
