using DynamicData;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base.Channels;

public class SelectableMeasurementChannel : NotifierPropertyChanged
{
    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set => NotifyPropertyChanged(ref _isSelected, value);
    }

    public MeasurementChannel Channel { get; }

    public SelectableMeasurementChannel(MeasurementChannel channel, MeasurementChannelList channelList, ChannelMask channelMask)
    {
        Channel = channel;

        // Bit position is the channel's index in the list; a channel not in the list gives -1.
        var index = channelList.Channels.Items.IndexOf(channel);
        // The mask is tested as 64 bits; a channel not in the list, or beyond bit 63, is not selected.
        IsSelected = index >= 0 && index < 64 && ((long)channelMask.Mask & (1L << index)) != 0;
    }
}
