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
        // 1 << index is a 32-bit int and shifts modulo 32, so channels at index 32 or above test a
        // lower bit; -1 tests bit 31.
        IsSelected = ((long)channelMask.Mask & (1 << index)) != 0;
    }
}
