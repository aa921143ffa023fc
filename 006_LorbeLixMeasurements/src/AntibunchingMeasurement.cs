/*
 * A simulated antibunching demo: a correlation measurement whose configuration presets a bin width
 * and wires the first group's two channels to two virtual antibunching detectors from the shared
 * channel pool.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Measurements;

[Simulation]
public sealed class AntibunchingMeasurement : CorrelationMeasurement
{
    private sealed class AntibunchingConfiguration : CorrelationMeasurement.CorrelationConfiguration
    {
        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Bidirectional Histogram Antibunching";

        public AntibunchingConfiguration()
        {
            BinWidth.Value = 10000;

            // The pool comes from Splat's service locator; both channel slots must already exist
            // in the first group, or the indexing throws.
            ChannelPool pool = Locator.Current.GetService<ChannelPool>().NotNull();
            ChannelGroups.Items[0].Channels.Items[0].Channel =
                pool.AvailableChannels.Get("id-v-antibunching-detector-1");
            ChannelGroups.Items[0].Channels.Items[1].Channel =
                pool.AvailableChannels.Get("id-v-antibunching-detector-2");
        }
    }
}
