/*
 * Walks a Graph from one vertex along arcs, in either direction. Both walks are breadth-first over
 * a growing list read by index, so the list serves as its own queue. The successor walk records,
 * for each reached vertex, how many distinct successors it has and which vertices point to it. It
 * then peels off vertices with no remaining successors to build an order, or returns null on a
 * cycle. The predecessor walk inverts the arc list into a lookup and follows it backwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorbeLix.Foundation;

namespace LorbeLix.Graphs;

public static class Algorithms
{
    /// <summary>
    /// Returns the reachable vertices with each vertex placed after all its successors, so sinks
    /// come first and initialVertex last. Example: arcs A→B, A→C and B→C give counters A=2, B=1,
    /// C=0, so the list starts as [C]. C lowers A to 1 and B to 0, which queues B. B then lowers A
    /// to 0, and the result is [C, B, A].
    /// </summary>
    public static List<IVertex>? GetSuccessorsInTopologicalOrder(this Graph graph, IVertex initialVertex)
    {
        var data = new Dictionary<IVertex, GetSuccessorsInTopologicalOrderVertexData> { [initialVertex] = new() };
        var vertices = new List<IVertex> { initialVertex };
        for (var i = 0; i < vertices.Count; i++)
        {
            var vertex = vertices[i];
            foreach (var successor in graph.GetDirectSuccessors(vertex))
            {
                if (data.TryAdd(successor, new ()))
                {
                    vertices.Add(successor);
                }
                // GetDirectSuccessors yields each successor once per vertex, so the set add below
                // always succeeds and the counter ends equal to the number of distinct successors.
                data[vertex].ArcsToCounter++;
                data[successor].ArcsFrom.Add(vertex).MustBeTrue();
            }
        }
        var verticesSorted = vertices.Where(v => data[v].ArcsToCounter == 0).ToList();
        for (var i = 0; i < verticesSorted.Count; i++)
        {
            var vertex = verticesSorted[i];
            foreach (var predecessor in data[vertex].ArcsFrom)
            {
                var successorData = data[predecessor];
                if (--successorData.ArcsToCounter == 0)
                {
                    verticesSorted.Add(predecessor);
                }
            }
        }

        // A vertex on a cycle, or upstream of one (a self-arc included), never reaches zero and
        // stays out of the sorted list. A sorted list longer than the reachable set would mean a
        // vertex was queued twice, which throws.
        if (verticesSorted.Count != vertices.Count)
        {
            if (verticesSorted.Count >= vertices.Count)
            {
                throw Checker.NewWrongPlaceException();
            }
            return null; // there is a cycle
        }
        
        return verticesSorted;
    }

    private class GetSuccessorsInTopologicalOrderVertexData
    {
        public int ArcsToCounter;

        public readonly HashSet<IVertex> ArcsFrom = new HashSet<IVertex>();
    }


    public static List<IVertex> GetPredecessorsInBfsOrder(this Graph graph, IVertex initialVertex)
    {
        return GetPredecessorsInBfsOrder(graph, new Head(initialVertex.Id, 0));
    }
    /// <summary>
    /// Maps each tail head to the heads whose arcs end there, then walks that map from initialHead.
    /// Head record equality matches both VertexId and Index. Order() sorts each head's predecessors
    /// so the output is deterministic. Distinct keeps the first occurrence of each vertex, so the
    /// initial vertex comes first.
    /// </summary>
    public static List<IVertex> GetPredecessorsInBfsOrder(this Graph graph, Head initialHead)
    {
        var headToDirectPredecessorHeads = graph.GetArcs().ToLookup(headAndTail => headAndTail.Item2,
                headAndTail => headAndTail.Item1);
        var headsSorted = new List<Head> { initialHead };
        var headsSeen = new HashSet<Head> { initialHead };
        for (var index = 0; index < headsSorted.Count; index++)
        {
            foreach (var predecessor in headToDirectPredecessorHeads[headsSorted[index]].Order())
            {
                if (headsSeen.Add(predecessor))
                {
                    headsSorted.Add(predecessor);
                }
            }
        }
        return headsSorted.Select(predecessor => graph.GetVertex(predecessor.VertexId)).Distinct().ToList();
    }
}
