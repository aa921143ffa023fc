/*
 * What measurements and processors share: each is a vertex of the channel graph, with change
 * notification, whose tails are the heads it reads and whose heads are the outputs it offers.
 * The graph reads the tails through IVertex.Tails, a snapshot of GetTails.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using LorbeLix.Graphs;

namespace LorbeLix.Measurements.Base;

public interface IMeasurementOrProcessor: IVertex, INotifyPropertyChanged
{
    IReadOnlyList<Head> GetTails();
    ReadOnlyObservableCollection<Head> IVertex.Tails => new(new(GetTails()));
    IReadOnlyList<Head> GetHeads();
}
