/*
 * Keeps two draggable markers aligned with an editable range and writes drags back into it. Range
 * changes pass through Resolve into Sync, while drags go through OnMarkerDragged. OnMarkerDragged
 * writes the range under the _isUpdatingRange guard and then calls Sync. Dispose ends every
 * subscription made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

/// <summary>Couples the two <see cref="RangeMarkerViewModel"/>s of an <see cref="IEditableChartRange"/>:
/// their positions, selection color, data bounds and visibility. While dragging, the range is updated
/// and the other marker just reacts.</summary>
public sealed class ChartRangeMarkers : IDisposable
{
    private readonly IEditableChartRange _range;
    public IReadOnlyList<RangeMarkerViewModel> Markers { get; }

    private readonly CompositeDisposable _cleanup = new();
    /// <summary>
    /// Last placement applied to the markers, and default (no positions, hidden) before the first
    /// Sync; comparing against it keeps unchanged placements from being reapplied.
    /// </summary>
    private Placement _shown;
    /// <summary>
    /// True only while a drag writes Start and End, so the notification from the first write
    /// doesn't place markers against a half-updated span.
    /// </summary>
    private bool _isUpdatingRange;

    /// <summary>The marker positions after the markers, data bounds and visibility were settled.</summary>
    private readonly record struct Placement(double? Start, double? End, bool Visible);

    public ChartRangeMarkers(IEditableChartRange range, IChartViewport viewport)
    {
        _range = range;
        Markers = [new RangeMarkerViewModel(viewport), new RangeMarkerViewModel(viewport)];

        // Pairs each drag value with the marker that produced it, so one handler can tell which
        // marker moved.
        Markers.Select(marker => marker.Dragged.Select(moved => (marker, moved)))
            .Merge()
            .Subscribe(((RangeMarkerViewModel marker, double moved) drag) => OnMarkerDragged(drag.marker, drag.moved))
            .DisposeWith(_cleanup);

        range.WhenAnyValue(r => r.ColorIndex).Subscribe(colorIndex =>
        {
            foreach (var marker in Markers) marker.ColorIndex = colorIndex;
        }).DisposeWith(_cleanup);

        range.WhenAnyValue(r => r.DataBounds).Subscribe(data =>
        {
            foreach (var marker in Markers) marker.DataBounds = data;
        }).DisposeWith(_cleanup);

        // DataBounds is watched here too, so stored positions are clamped again when the bounds
        // change.
        range.WhenAnyValue(r => r.Start, r => r.End, r => r.DataBounds, r => r.ShowMarkers)
            .Where(_ => !_isUpdatingRange).Subscribe(_ => Sync()).DisposeWith(_cleanup);
    }

    /// <summary>Where the markers belong: the existing positions (snapped into the data bounds), or all of the data
    /// when there is none. Without data bounds there are no markers at all.</summary>
    private Placement Resolve()
    {
        if (_range.DataBounds is not { } bounds) return default;
        // A missing end falls back to its bound: with bounds 0..10, Start null and End 12 resolve
        // to 0 and 10.
        var start = Math.Clamp(_range.Start ?? bounds.Min, bounds.Min, bounds.Max);
        var end = Math.Clamp(_range.End ?? bounds.Max, bounds.Min, bounds.Max);
        return new Placement(start, end, _range.ShowMarkers);
    }

    /// <summary>Puts the markers where they belong.</summary>
    private void Sync()
    {
        var placement = Resolve();
        if (placement == _shown) return;
        _shown = placement;

        //Sorted by position rather than by role
        var (lower, upper) = (double?)Markers[0].X1 > (double?)Markers[1].X1
            ? (Markers[1], Markers[0])
            : (Markers[0], Markers[1]);
        // If either marker has no position the comparison is false, so Markers[0] takes Start.
        lower.Place(placement.Start);
        upper.Place(placement.End);
        lower.IsHidden = upper.IsHidden = !placement.Visible;
    }

    /// <summary>Writes the span between the dragged marker and the other marker back to the range.</summary>
    private void OnMarkerDragged(RangeMarkerViewModel dragged, double moved)
    {
        if ((double?)(dragged == Markers[0] ? Markers[1] : Markers[0]).X1 is not { } other) return;
        var (low, high) = moved <= other ? (moved, other) : (other, moved);

        _isUpdatingRange = true;
        try
        {
            // Each end is written if the dragged marker is on that side or its sorted value
            // changed: with 2..8 shown, dragging the upper marker to 5 writes only End = 5, and
            // dragging it to 1 writes Start = 1 and End = 2.
            if (moved < other || low != _shown.Start) _range.Start = low;
            if (moved > other || high != _shown.End) _range.End = high;
        }
        finally { _isUpdatingRange = false; }

        // Records the span as shown, so Sync moves markers only if the range resolves differently,
        // such as a value clamped into the data bounds.
        _shown = _shown with { Start = low, End = high };
        Sync();
    }

    public void Dispose() => _cleanup.Dispose();
}
