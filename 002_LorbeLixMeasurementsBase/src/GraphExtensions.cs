/*
 * Picks a display name for a graph vertex, falling back to its Id, and walks a graph back from
 * several heads at once.
 */
using LorbeLix.Graphs;

namespace LorbeLix.Measurements.Base;

public static class GraphExtensions
{
    /// <summary>
    /// Gets the name for a vertex, which may be the Id, the Name of the channel if <see cref="IChannelSource"/>,
    /// or the Name of the measurement if <see cref="IMeasurement"/>.
    /// </summary>
    /// <param name="vertex">An instance of the vertex</param>
    /// <returns>A string containing the vertex name</returns>
    public static string GetName(this IVertex vertex)
    {
        // The channel check comes first, so a vertex that is both a channel source and a
        // measurement shows the channel's display name.
        if (vertex is IChannelSource c)
            return c.DisplayName;

        if (vertex is IMeasurement m)
            return m.Configuration.Name;

        return vertex.Id;
    }

    /// <summary>
    /// The walks from each head in turn, joined; a vertex reached more than once is kept at its
    /// first position.
    /// </summary>
    public static List<IVertex> GetPredecessorsInBfsOrder(this Graph graph, IEnumerable<Head> initialHeads)
        => initialHeads.SelectMany(head => Algorithms.GetPredecessorsInBfsOrder(graph, head)).Distinct().ToList();
}
