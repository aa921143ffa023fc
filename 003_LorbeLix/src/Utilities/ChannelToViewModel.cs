/*
 * Picks the edit view model for a measurement channel from its channel type: physical for digital
 * channels, derived for combined rising or falling channels.
 */
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Utilities;

public static class ChannelToViewModel
{
    public static IEditChannelViewModel? CreateChannelViewModel(MeasurementChannel? channel)
    {
        // A null channel, inner channel or type yields null, and any other type throws.
        return channel?.Channel?.ChannelType switch
        {
            null => null,
            ChannelType.DigitalRisingOrFalling =>
                new PhysicalChannelEditViewModel(channel),
            ChannelType.CombinedRising or ChannelType.CombinedFalling =>
                new DerivedChannelEditViewModel(channel),
            _ => throw Checker.NewWrongPlaceException()
        };
    }
}
