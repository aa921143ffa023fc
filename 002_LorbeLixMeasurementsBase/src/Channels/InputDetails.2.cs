/*
 * Describes one input by index, resolving the shared ChannelPool through Splat at construction and
 * picking the physical channel whose number equals that index.
 */
using System.Linq;
using Splat;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base.Channels;

public class InputDetails
{
    private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>().NotNull();

    public InputDetails(int index)
    {
        Index = index;
        // Falls back to a new PhysicalChannel when nothing matches, so Channel is never null.
        Channel = _channelPool.PhysicalChannels.FirstOrDefault(ch => ch.ChannelNumber == index) ?? new();
    }

    public int Index { get; }
    /// <summary>
    /// Keeps the last two decimal digits, e.g. index 203 gives 3.
    /// </summary>
    public int RelativeIndex => Index % 100;
    public PhysicalChannel Channel { get; }
    public bool IsActive => Channel.ChannelNumber > 0;
}
