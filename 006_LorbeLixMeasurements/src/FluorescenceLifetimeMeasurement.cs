/*
 * A simulated fluorescence lifetime demo: a histogram measurement whose configuration takes two
 * virtual channels from the shared pool, with the laser in the first slot of the first group and
 * the detector in the second.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Measurements;

[Simulation]
public sealed class FluorescenceLifetimeMeasurement : HistogramMeasurement
{
    private sealed class FluorescenceLifetimeConfiguration : HistogramMeasurement.HistogramConfiguration
    {
        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Histogram Fluorescence Lifetime";

        public FluorescenceLifetimeConfiguration()
        {
            ChannelPool pool = Locator.Current.GetService<ChannelPool>().NotNull();
            // The order matters: the laser channel goes in slot 0 and the detector in slot 1;
            // swapping them would put the detector in the laser's slot.
            ChannelGroups.Items[0].Channels.Items[0].Channel =
                pool.AvailableChannels.Get("id-v-fluorescence-lifetime-laser");
            ChannelGroups.Items[0].Channels.Items[1].Channel =
                pool.AvailableChannels.Get("id-v-fluorescence-lifetime-detector");
        }
    }
}
