/*
 * Presets a log-bin histogram measurement, marked with the Simulation attribute, with a fixed name
 * and count-rate normalization. It uses 200 counts over a start-to-stop range spanning six
 * decades. The same pooled channel is placed in both slots of the first channel group.
 */
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Measurements;

[Simulation]
public sealed class DlsMeasurement : HistogramLogBinsMeasurement
{
    private sealed class DlsConfiguration : HistogramLogBinsConfiguration
    {
        public DlsConfiguration()
        {
            Name = "Logarithmic Histogram DLS";
            HistogramStart.Value = 1000000;
            HistogramStop.Value = 1000000000000;
            NCounts.Value = 200;
            Normalization = Primitives.HistogramNormalization.Countrate;
            var pool = Locator.Current.GetService<ChannelPool>().NotNull();
            ChannelGroups.Items[0].Channels.Items[0].Channel = pool.AvailableChannels.Get("id-v-dls-detector");
            ChannelGroups.Items[0].Channels.Items[1].Channel = pool.AvailableChannels.Get("id-v-dls-detector");
        }
    }
}
