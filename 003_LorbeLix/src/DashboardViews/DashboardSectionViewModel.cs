/*
 * Holds one section's title and mirrors a stream of tile changes into a read-only collection that
 * the view binds to.
 */
using System;
using System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;

namespace LorbeLix.DashboardViews;

public sealed class DashboardSectionViewModel : IDisposable
{
    private readonly IDisposable _binding;

    public string Title { get; }

    public ReadOnlyObservableCollection<DashboardTileViewModel> Tiles { get; }

    public DashboardSectionViewModel(string title, IObservable<IChangeSet<DashboardTileViewModel>> tiles)
    {
        Title = title;
        // Bind applies each change set to items as it arrives; disposing _binding stops the
        // updates.
        _binding = tiles.Bind(out var items).Subscribe();
        Tiles = items;
    }

    public void Dispose() => _binding.Dispose();
}
