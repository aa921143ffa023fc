/*
 * Exposes the global meta time tagger and the physical channels of a channel pool, which is
 * resolved from Splat's locator when the view model is constructed.
 */
using Splat;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Device;

public class DeviceInputsGridViewModel : IDeviceDetailsViewModel
{
    private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>();

    public MetaTimeTagger MetaTimeTagger => InstrumentsContext.MetaTimeTagger;
    public List<PhysicalChannel> ChannelViewModels => _channelPool.PhysicalChannels;
}
