/*
 * Creates a backend DelayedChannel for a single input channel, using the delay taken from the
 * configuration. The processor exposes one output channel, the backend's delayed copy, for every
 * head index.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

/// <summary>
///     Delays the channel by a time `delay`.
/// </summary>
public sealed class DelayedChannelProcessor : Processor<
    DelayedChannelProcessor.DelayedChannelConfiguration,
    DelayedChannel>
{
    /// <summary>
    /// Both the input channel and the delay parameter object are returned as the parameters for
    /// backend creation.
    /// </summary>
    protected override IEnumerable<object> GetCreateBackendChannelParameters()
        => [Configuration.SingleChannelGroup.Channels.Items[0], Configuration.Delay];

    protected override DelayedChannel CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        MeasurementChannel stopChannel = Configuration.SingleChannelGroup.Channels.Items[0];
        // The delay is converted from nanoseconds to the picoseconds the backend takes. It may be
        // negative, and the parameter allows up to ±10^18 in magnitude.
        long delay = checked(Configuration.Delay.Value * 1000);

        return new DelayedChannel(metaTimeTagger.Device, stopChannel.BackendChannelNumber, delay);
    }

    public override int GetActualChannelNumber(int headIndex)
        => BackendProcessor.getChannel();

    public class DelayedChannelConfiguration : ProcessorConfiguration
    {
        [DisplayName("Delay")]
        [Display(Order = 100)]
        public NumericParameter<long> Delay { get; set; }

        public DelayedChannelConfiguration()
        {
            Name = "Delayed channel";
            // Defaults to 1000 in nanosecond units, with bounds from -10^15 to 10^15.
            Delay = new NumericParameter<long>(1000, -1_000_000_000_000_000, 1_000_000_000_000_000)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Nano
            };
            
            List<MeasurementChannel> channelsList =
            [
                new("Input Channel", true)
            ];

            // A single group holds the one input channel that CreateBackendChannel reads at index
            // 0.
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
