/*
 * Picks a readable name for a graph vertex: a channel source's display name, else a measurement's
 * configured name, else the vertex Id. The first matching case wins.
 */
using LorbeLix.Graphs;

namespace LorbeLix.Measurements.Base;

public static class GraphExtensions
{
    public static string GetName(this IVertex vertex) =>
        vertex switch
        {
            IChannelSource measurement       => measurement.DisplayName,
            IMeasurement   measurementSource => measurementSource.Configuration.Name,
            _                                => vertex.Id
        };
}
