/*
 * Contract for a source that streams changesets of dashboard tile view models keyed by
 * DashboardTileKey.
 */
using DynamicData;

namespace LorbeLix.DashboardViews;

public interface IDashboardSource
{
    IObservable<IChangeSet<DashboardTileViewModel, DashboardTileKey>> Connect();
}
