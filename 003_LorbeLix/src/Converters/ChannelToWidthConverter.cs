/*
 * Multi-binding converter that returns the width given in the parameter, or 0. values[0] must be a
 * channel, values[1] must parse as a number, and values[2] must be a ChannelType, with the channel
 * having a display name.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using Splat;

namespace LorbeLix.Converters;

public class ChannelToWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // parameter and values[1] must both parse as numbers; values[1] is only checked and never
        // used further.
        if (values[0] is IChannel channel && double.TryParse(parameter.ToString(), out var width)
                                          && double.TryParse(values[1].ToString(), out _))
        {
            if (values[2] is ChannelType channelType && !string.IsNullOrWhiteSpace(channel.DisplayName))
            {
                // Asks the ChannelPool service, resolved through Splat, how the named channels of
                // this type are laid out; an Index of 0 collapses the width to 0.
                var findOtherChannel = Locator.Current.GetService<ChannelPool>()!.AvailableChannels
                    .NamedChannelsInformation(channelType);
                if (findOtherChannel.Item2 == 0) return 0d;
                if (channel.ChannelNumber == findOtherChannel.Item1.ChannelNumber && findOtherChannel.Item2%2 == 0)
                    return width;
                return width;
            }
        }

        return 0d;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
