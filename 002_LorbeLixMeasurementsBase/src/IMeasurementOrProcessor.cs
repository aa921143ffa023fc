/*
 * What measurements and processors share: each is a vertex of the channel graph, with change
 * notification, whose tails are the heads it reads and whose heads are the outputs it offers.
 */
using System.ComponentModel;
using LorbeLix.Graphs;

namespace LorbeLix.Measurements.Base;

public interface IMeasurementOrProcessor: IVertex, INotifyPropertyChanged
{
    IReadOnlyList<Head> GetTails();
    IReadOnlyList<Head> GetHeads();
}
