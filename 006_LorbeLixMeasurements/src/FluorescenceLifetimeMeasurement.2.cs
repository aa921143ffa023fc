/*
 * Presets a histogram measurement, marked with the Simulation attribute, under a fixed name. It
 * puts a laser channel from the channel pool in the first slot of the first channel group and a
 * detector channel in the second.
 */
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Measurements;

[Simulation]
public sealed class FluorescenceLifetimeMeasurement : HistogramMeasurement
{
    private sealed class FluorescenceLifetimeConfiguration : HistogramConfiguration
    {
        public FluorescenceLifetimeConfiguration()
        {
            Name = "Histogram Fluorescence Lifetime";
            var pool = Locator.Current.GetService<ChannelPool>().NotNull();
            ChannelGroups.Items[0].Channels.Items[0].Channel = pool.AvailableChannels.Get("id-v-fluorescence-lifetime-laser");
            ChannelGroups.Items[0].Channels.Items[1].Channel = pool.AvailableChannels.Get("id-v-fluorescence-lifetime-detector");
        }
    }
}
