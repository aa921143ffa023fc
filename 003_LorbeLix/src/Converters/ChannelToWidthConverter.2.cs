/*
 * Returns the width given as the converter parameter for a named channel, and 0.0 otherwise. It
 * gets the channel pool from the Splat service locator and looks up named-channel information for
 * the channel type passed in values[2].
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using LorbeLix.Measurements.Base;
using Splat;

namespace LorbeLix.Converters;

/// <summary>
///     Converts channel to visible width if it is standard channel to trigger for high resolution channel.
/// </summary>
public class ChannelToWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Requires values[0] to be a channel and both the parameter and values[1] to parse as
        // doubles. A failure here, a non-ChannelType third value or a blank display name falls
        // through to 0.0.
        if (values[0] is IChannel channel &&
            double.TryParse(parameter.ToString(), out var width) &&
            double.TryParse(values[1].ToString(), out var testWidth))
        {
            if (values[2] is ChannelType type)
            {
                if (!string.IsNullOrWhiteSpace(channel.DisplayName))
                {
                    var channelInformation = Locator.Current.GetService<ChannelPool>()
                        .AvailableChannels.NamedChannelsInformation(type);

                    // An index of 0 from the pool lookup gives zero width. Every other index,
                    // whether even or odd and whether or not the channel numbers match, yields the
                    // parameter width.
                    if (channelInformation.Index == 0)
                    {
                        return 0.0;
                    }

                    if (channel.ChannelNumber == channelInformation.Channel.ChannelNumber && channelInformation.Index % 2 == 0)
                    {
                        return width;
                    }

                    if (channel.ChannelNumber == channelInformation.Channel.ChannelNumber && channelInformation.Index % 2 == 1)
                    {
                        return width;
                    }

                    return width;
                }
            }
        }

        return 0.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
