/*
 * Merges the tile streams of all sources and groups the tiles into sections by their Section text,
 * all on the main thread. It exposes the sections for binding, an IsEmpty flag and a TileAdded
 * signal. Disposing it stops the pipeline, disposes every section and completes nothing further.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;

namespace LorbeLix.DashboardViews;

public sealed class DashboardViewModel : ReactiveObject, IDisposable
{
    private readonly CompositeDisposable _cleanup = new();

    private readonly ObservableAsPropertyHelper<bool> _isEmpty;

    private readonly Subject<Unit> _tileAdded = new();

    /// <summary>Tiles grouped by their section.</summary>
    public ReadOnlyObservableCollection<DashboardSectionViewModel> Sections { get; }
    
    public bool IsEmpty => _isEmpty.Value;

    /// <summary>A tile was added to some section.</summary>
    public IObservable<Unit> TileAdded => _tileAdded;

    public DashboardViewModel(IEnumerable<IDashboardSource> sources)
    {
        // OnItemAdded fires for every tile that enters, including those already present at
        // subscription. GroupOnProperty watches Section, so changing it moves a tile to another
        // section. A section is created with its group's first tile and disposed through
        // DisposeMany once the group empties.
        sources.Select(source => source.Connect())
               .ToList()
               .Or()
               .ObserveOn(RxSchedulers.MainThreadScheduler)
               .OnItemAdded(_ => _tileAdded.OnNext(Unit.Default))
               .GroupOnProperty(tile => tile.Section)
               .Transform(group => new DashboardSectionViewModel(
                                  group.Key,
                                  group.Cache.Connect().RemoveKey()))
               .DisposeMany()
               .Bind(out var sections)
               .Subscribe()
               .DisposeWith(_cleanup);
        
        Sections = sections;

        // StartWith(true) gives IsEmpty a value before any change arrives. DistinctUntilChanged
        // raises the flag only on transitions; for example, counts 0, 1, 2 yield true, false,
        // false, so only one false is published.
        Sections.ToObservableChangeSet()
                .Select(_ => Sections.Count == 0)
                .StartWith(true)
                .DistinctUntilChanged()
                .ToProperty(this, x => x.IsEmpty, out _isEmpty)
                .DisposeWith(_cleanup);
    }

    /// <summary>
    /// The subject is disposed after the pipeline, so OnItemAdded can no longer call OnNext on a
    /// disposed subject.
    /// </summary>
    public void Dispose()
    {
        _cleanup.Dispose();
        _tileAdded.Dispose();
    }
}
