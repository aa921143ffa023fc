/*
 * Backs a draggable vertical marker whose dragged position is rounded and published. Any X1 change
 * not made through Place counts as a drag. It is rounded using the viewport's visible X range, or
 * snapped to a DataBounds end when close, then written back through Place and emitted on Dragged.
 * Place raises a flag around its X1 write, so the write-back is not rounded or reported again.
 */
using System;
using System.Reactive.Subjects;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Visuals.Annotations;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

public sealed class RangeMarkerViewModel: VerticalLineAnnotationViewModel
{
    private readonly IChartViewport _viewport;
    // Set while the line is placed from code, so that change is not reported as a drag.
    private bool _isDragHandlingSuppressed;

    private readonly Subject<double> _dragged = new();
    // A user drag of this line, reported as the rounded X position.
    public IObservable<double> Dragged => _dragged;

    private int _colorIndex;
    public int ColorIndex
    {
        get => _colorIndex;
        set
        {
            if(_colorIndex == value) return;
            _colorIndex = value;
            OnPropertyChanged(nameof(ColorIndex));
        }
    }

    private DataInterval? _dataBounds;
    // The full extent of the data. When set, a drag that lands close to either end snaps to that end. Null: no snapping.
    public DataInterval? DataBounds
    {
        get => _dataBounds;
        set
        {
            if(Equals(_dataBounds, value)) return;
            _dataBounds = value;
            OnPropertyChanged(nameof(DataBounds));
        }
    }

    public RangeMarkerViewModel(IChartViewport viewport)
    {
        _viewport = viewport;
        IsHidden = true;
        VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        StrokeThickness = 1;
        ShowLabel = true;
        LabelPlacement = LabelPlacement.BottomRight;
        IsEditable = true;
        StyleKey = "RangeMarkerStyle";
    }

    // Repositions the line from code rather than by a drag, so it is not reported as a drag.
    public void Place(double? x)
    {
        // The finally block clears the flag even if setting X1 throws, so later drags are still
        // handled.
        _isDragHandlingSuppressed = true;
        try
        {
            X1 = x;
        }
        finally
        {
            _isDragHandlingSuppressed = false;
        }
    }

    protected override void OnPropertyChanged(string propertyName)
    {
        base.OnPropertyChanged(propertyName);
        // A drag moves the line to its rounded position and reports that position.
        if(propertyName == nameof(X1) && !_isDragHandlingSuppressed && RoundDraggedBound((double?)X1) is {} snapped)
        {
            if(!Equals(snapped, (double?)X1))
            {
                // This runs only when rounding changed the value. For example, a drag to 12.34
                // with a visible span of 250 is written back as 12.
                Place(snapped);
            }
            _dragged.OnNext(snapped);
        }
    }

    // Rounds a dragged bound: snapped to a data edge when close to it (see SnapToDataEdge), otherwise to the visible granularity.
    private double? RoundDraggedBound(double? value)
    {
        if(value is not {} x || _viewport.VisibleXRange is not {} visible) return value;
        return visible.IsLogarithmic ? RoundOnLogarithmicAxis(x, visible) : RoundOnLinearAxis(x, visible.Max - visible.Min);
    }

    // Snaps within a hundredth of the visible decades, otherwise rounds to a precision that follows the visible decades and the
    // magnitude of the value.
    private double RoundOnLogarithmicAxis(double x, VisibleChartRange visible)
    {
        // Zero, negative or NaN inputs and an empty or inverted range return x unrounded; the
        // negated comparisons also catch NaN.
        if(!(x > 0) || !(visible.Min > 0) || !(visible.Max > visible.Min)) return x;
        double decades = Math.Log10(visible.Max / visible.Min);
        double stepThreshold = decades / 100;
        if(SnapToDataEdge(x, stepThreshold, true) is {} segmentEdge) return segmentEdge;
        // For example, a visible range of 1 to 1000 gives 3 decades and a snap threshold of 0.03
        // in Log10 units. That keeps 2 significant digits, so x = 123.456 gets decimals -1 and
        // rounds to 120; under one visible decade a third digit is kept.
        int decimals = Math.Max(2, 2 - (int)Math.Floor(Math.Log10(decades))) - 1 - (int)Math.Floor(Math.Log10(x));
        return RoundToDecimals(x, decimals);
    }

    // Rounds to a step of a hundredth of the span's decade. The small epsilon stops a span that is just at a power of ten from
    // jumping to the next granularity.
    private double RoundOnLinearAxis(double x, double span)
    {
        if(!(span > 0)) return x;
        double threshold = 1e-9;
        int decimals = 2 - (int)Math.Floor(Math.Log10(span) + threshold);
        // The snap threshold equals the rounding step: a span of 250 gives decimals 0, so both the
        // step and the threshold are 1.
        double stepThreshold = Math.Pow(10, -decimals);
        if(SnapToDataEdge(x, stepThreshold, false) is {} segmentEdge) return segmentEdge;
        return RoundToDecimals(x, decimals);
    }

    // A bound that lands within the threshold of the first or last data boundary selects that boundary exactly, so a drag can
    // reliably reach both ends of the range.
    private double? SnapToDataEdge(double x, double snapThreshold, bool isLogarithmic)
    {
        if(DataBounds is not {} bounds) return null;
        double cx = AxisPosition(x, isLogarithmic);
        double lower = Math.Abs(cx - AxisPosition(bounds.Min, isLogarithmic));
        double upper = Math.Abs(cx - AxisPosition(bounds.Max, isLogarithmic));
        // When both ends are within reach, the nearer one wins and a tie goes to Min.
        if(lower < snapThreshold && lower <= upper) return bounds.Min;
        if(upper < snapThreshold) return bounds.Max;
        return null;
    }

    // On a logarithmic axis distances are measured in Log10 space; on a linear axis positions are taken plainly.
    private static double AxisPosition(double x, bool isLogarithmic) => isLogarithmic ? Math.Log10(x) : x;

    private static double RoundToDecimals(double x, int decimals)
    {
        // Zero is returned as it is, since its Log10 is -Infinity. So is a value needing more than
        // 15 significant digits, such as 123.456 at 14 decimals, which is beyond what a double
        // holds.
        if(x == 0 || decimals + 1 + (int)Math.Floor(Math.Log10(Math.Abs(x))) > 15)
        {
            return x;
        }

        // Both branches use a positive power of ten, which is exact as a double for moderate
        // exponents. Math.Round sends midpoints to even, so 0.125 at 2 decimals becomes 0.12.
        var factor = Math.Pow(10, Math.Abs(decimals));
        return decimals < 0
            ? Math.Round(x / factor) * factor
            : Math.Round(x * factor) / factor;
    }
}
