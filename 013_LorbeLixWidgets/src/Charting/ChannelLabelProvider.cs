/*
 * Labels count-rate axis ticks with the description of the channel at that position in the channel
 * snapshot taken when the measurement started.
 */
using System;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting
{
    /// <summary>
    /// Shows the channel description if available rather than the sequential value that it gets assigned to
    /// </summary>
    internal class ChannelLabelProvider(CountrateMeasurement measurement) : NumericLabelProvider
    {
        public override string FormatLabel(IComparable dataValue)
        {
            ChannelCollectionSnapshot channels = measurement.MainChannelsAtStart;
            // The tick arrives as a boxed double and is truncated to a channel position, so 2.0
            // selects the third channel. With no channels, the plain numeric label is used.
            return channels.Count > 0 ? channels.GetChannelDescriptionOrEmptyString((int)(double)dataValue) : base.FormatLabel(dataValue);
        }
    }
}
