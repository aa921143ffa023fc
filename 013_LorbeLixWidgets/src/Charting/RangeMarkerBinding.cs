/*
 * Keeps Lines matched to the vertical line annotations that SciChart's AnnotationsSourceCollection
 * builds from the marker view models. The constructor subscribes and syncs once. Each source
 * change syncs again by set difference, and Dispose unsubscribes, empties Lines and clears each
 * line's DataContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Visuals.Annotations;

namespace LorbeLix.Widgets.Charting;

// Filters SciChart's annotation source collection, built from the marker view models, down to VerticalLineAnnotations and keeps
// them in sync in an observable collection.
public sealed class RangeMarkerBinding: IDisposable
{
    private readonly AnnotationsSourceCollection _source;

    public VerticalLineAnnotationCollection Lines { get; } = new();

    public RangeMarkerBinding(ReadOnlyObservableCollection<RangeMarkerViewModel> markers)
    {
        _source = new(markers);
        _source.CollectionChanged += OnSourceChanged;
        // The first sync picks up markers that exist before any change event fires.
        Sync();
    }

    private void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Sync();
    }

    private void Sync()
    {
        var projections = _source.OfType<VerticalLineAnnotation>().ToList();
        // Only what differs is removed or added, so annotations that are still present are never detached.
        foreach (var stale in Lines.Except(projections).ToList())
        {
            Lines.Remove(stale);
        }
        foreach (var added in projections.Except(Lines).ToList())
        {
            Lines.Add(added);
        }
    }

    public void Dispose()
    {
        _source.CollectionChanged -= OnSourceChanged;
        _source.UnsubscribeInnerCollection(false);
        // Lines is copied before the loop, because removing items while enumerating the collection
        // itself would throw.
        foreach (var line in Lines.ToList())
        {
            Lines.Remove(line);
            // Drop the reference back to the view model so the annotation and its view model can be collected.
            line.DataContext = null;
        }
    }
}
