/*
 * Pairs a measurement channel with a selection flag that raises property-change notification when
 * set.
 */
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

    public SelectableMeasurementChannel(MeasurementChannel channel, bool isSelected)
    {
        Channel = channel;
        // Assigning through the setter, not the field, keeps initial assignment on the notifying
        // path.
        IsSelected = isSelected;
    }
}
