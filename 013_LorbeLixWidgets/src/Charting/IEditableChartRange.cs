/*
 * A range on a chart's x-axis that markers show and edit: its bounds (null for an open end), the
 * data extent the markers are kept in, whether markers are shown and the colour to draw them in.
 * Property changes are reported so that the markers follow.
 */
using System.ComponentModel;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

public interface IEditableChartRange : INotifyPropertyChanged
{
    double? Start { get; set; }

    double? End { get; set; }

    DataInterval? DataBounds { get; }

    bool ShowMarkers { get; }

    int ColorIndex { get; }
}

/// <summary>
/// The part of the x-axis that a chart shows, null until the chart has been laid out.
/// </summary>
public interface IChartViewport : INotifyPropertyChanged
{
    VisibleChartRange? VisibleXRange { get; }
}
