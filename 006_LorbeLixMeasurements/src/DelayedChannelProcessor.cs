/*
 * Builds a backend delayed channel from the first channel of the single group and the configured
 * Delay. The configuration pre-creates one "Input Channel" slot, and every head index resolves to
 * the backend's one output channel.
 */
using DynamicData;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public sealed class DelayedChannelProcessor : Processor<DelayedChannelProcessor.DelayedChannelConfiguration, DelayedChannel>
{
    /// <summary>
    /// The first channel and the Delay parameter object are the creation parameters.
    /// </summary>
    protected override IEnumerable<object?> GetCreateBackendChannelParameters() =>
        [Configuration.SingleChannelGroup.Channels.Items[0], Configuration.Delay];

    protected override DelayedChannel CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        // Items[0] relies on the single slot made in the constructor; an empty channel list would
        // throw here.
        var inputChannel = Configuration.SingleChannelGroup.Channels.Items[0];
        // The value is passed unchanged, interpreted with the picosecond unit factor set on the
        // parameter.
        var delayValue = Configuration.Delay.Value;

        return new DelayedChannel(metaTimeTagger.Device, inputChannel.BackendChannelNumber, delayValue);
    }

    public override int GetActualChannelNumber(int headIndex) => BackendProcessor.getChannel();

    public class DelayedChannelConfiguration : ProcessorConfiguration
    {
        public DelayedChannelConfiguration()
        {
            // Null is passed for both bounds, so no range is set on Delay; the default is 1000.
            Delay = new NumericParameter<long>(1000, null, null)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico,
            };

            List<MeasurementChannel> channels =
            [
                new("Input Channel", true),
            ];
            
            ChannelGroupsList = [new MeasurementChannelList { ChannelsList = channels }];
        }

        [JsonIgnore] [Browsable(false)] public override string DisplayTypeName => "Delayed channel";

        [DisplayName("Delay")]
        [Display(Order = 100)]
        public NumericParameter<long> Delay { get; set; }
    }
}
