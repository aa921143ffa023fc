/*
 * Looks up the physical channel whose number equals a given index in the ChannelPool resolved
 * through Splat, and exposes that index's remainder modulo 100.
 */
using System.Linq;
using Splat;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base.Channels;

public class InputDetails
{
    private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>().NotNull(); 

    public int Index { get; }

    /// <summary>
    /// For example, index 103 gives 3.
    /// </summary>
    public int RelativeIndex => Index % 100;

    public PhysicalChannel Channel { get; }

    public bool IsActive => Channel.ChannelNumber > 0;

    public InputDetails(int index)
    {
        Index = index;
        // With no match, a new PhysicalChannel is used, and IsActive then depends on its
        // ChannelNumber.
        Channel = _channelPool.PhysicalChannels.FirstOrDefault(ch => ch.ChannelNumber == index) ?? new PhysicalChannel();
    }
}
