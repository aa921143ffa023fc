/*
 * Checks the topological ordering of a small graph built from test vertices whose tails name their
 * successors. An acyclic graph yields the vertices reachable from the start, with sinks first and
 * the start last. A cycle yields null.
 */
using System.Collections.ObjectModel;
using LorbeLix.Graphs;

namespace LorbeLix.Tests;

public class GraphTests
{
    /// <summary>
    /// Test vertex whose Tails hold one Head per successor id, each built with 0 as its second
    /// argument. The collection is built once, when the vertex is constructed.
    /// </summary>
    private sealed class Vertex(string id, params string[] successors) : IVertex
    {
        public string Id => id;
        public ReadOnlyObservableCollection<Head> Tails { get; } =
            new(new ObservableCollection<Head>(successors.Select(s => new Head(s, 0))));
    }

    private static Graph Build(params IVertex[] vertices)
    {
        var graph = new Graph();
        foreach (var vertex in vertices)
            graph.AddVertex(vertex);
        return graph;
    }

    [Fact]
    public void SuccessorsComeBeforeTheirPredecessors()
    {
        // A feeds B and C, both feed D; E is not reachable from A.
        var a = new Vertex("A", "B", "C");
        var graph = Build(a, new Vertex("B", "D"), new Vertex("C", "D"), new Vertex("D"), new Vertex("E", "A"));

        var order = Algorithms.GetSuccessorsInTopologicalOrder(graph, a)!.Select(v => v.Id).ToList();

        // A, B, C and D are reachable from A. E only points into A and so stays out, which gives
        // the count of 4.
        Assert.Equal(4, order.Count);
        Assert.Equal("D", order[0]);
        Assert.Equal("A", order[^1]);
        Assert.DoesNotContain("E", order);
    }

    [Fact]
    public void ACycleGivesNoOrder()
    {
        var a = new Vertex("A", "B");
        var graph = Build(a, new Vertex("B", "C"), new Vertex("C", "A"));

        Assert.Null(Algorithms.GetSuccessorsInTopologicalOrder(graph, a));
    }
}
