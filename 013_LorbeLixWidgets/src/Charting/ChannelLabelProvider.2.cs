/*
 * Labels a channel axis with channel descriptions from the channel list the measurement held at
 * start. While that list is empty, it uses plain numeric formatting instead.
 */
using System.Diagnostics.CodeAnalysis;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using LorbeLix.Measurements;

namespace LorbeLix.Widgets.Charting;

[SuppressMessage("Style", "IDE0060:Remove unused parameter",
    Justification = "Method required for custom label provider interface.")]
internal class ChannelLabelProvider : NumericLabelProvider {
    private readonly CountrateMeasurement _measurement;

    public ChannelLabelProvider(CountrateMeasurement measurement) {
        _measurement = measurement;
    }

    public override string? FormatLabel(IComparable dataValue) {
        var snapshot = _measurement.MainChannelsAtStart;
        // The tick value arrives as a double and is truncated to an int channel index.
        return snapshot.Count == 0
            ? base.FormatLabel(dataValue)
            : snapshot.GetChannelDescriptionOrEmptyString((int)(double)dataValue);
    }
}
