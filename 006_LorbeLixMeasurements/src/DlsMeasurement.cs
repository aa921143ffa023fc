/*
 * A simulated dynamic light scattering demo: a log-binned histogram preset with its range, bin
 * count and probability normalization, and with both channels of the first group set to the same
 * virtual detector from the shared pool.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements;

[Simulation]
public sealed class DlsMeasurement : HistogramLogBinsMeasurement
{
    private sealed class DlsConfiguration : HistogramLogBinsMeasurement.HistogramLogBinsConfiguration
    {
        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Logarithmic Histogram DLS";

        public DlsConfiguration()
        {
            // Stop is a million times start, so the logarithmic bins span six decades.
            HistogramStart.Value = 1000000;
            HistogramStop.Value = 1000000000000;
            NCounts.Value = 200;
            Normalization = HistogramNormalization.SecondOrderCoherence;

            ChannelPool pool = Locator.Current.GetService<ChannelPool>().NotNull();
            // Both slots get the same detector id, so the histogram relates the detector's events
            // to its own events rather than to a second source.
            ChannelGroups.Items[0].Channels.Items[0].Channel =
                pool.AvailableChannels.Get("id-v-dls-detector");
            ChannelGroups.Items[0].Channels.Items[1].Channel =
                pool.AvailableChannels.Get("id-v-dls-detector");
        }
    }
}
