/*
 * Keeps a set of vertices keyed by Id and derives arcs from each vertex's Tails. Vertices arrive
 * directly or by mirroring registered observable source collections. Each entry remembers its
 * source, so only that source can remove it. Vertices exposes the same contents read-only, with
 * change notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using LorbeLix.Foundation;

namespace LorbeLix.Graphs;

public class Graph
{
    public ReadOnlyObservableCollection<IVertex> Vertices { get; }
    
    /// <summary>
    /// Maps each Id to its vertex and the source collection it came from, which is null when the
    /// vertex was added directly.
    /// </summary>
    private readonly Dictionary<string, (IVertex, ReadOnlyObservableCollection<IVertex>? Source)> _vertexDictionary = new();
    private readonly ObservableCollection<IVertex> _vertices = new();

    public Graph()
    {
        Vertices = new ReadOnlyObservableCollection<IVertex>(_vertices);
    }

    public IVertex GetVertex(string vertexId)
    {
        return _vertexDictionary[vertexId].Item1;
    }

    /// <summary>
    /// Yields lazily. A null tail is unconnected and is skipped, and several tails into one vertex
    /// yield that vertex once. A tail naming an unregistered Id throws from GetVertex during
    /// enumeration.
    /// </summary>
    public IEnumerable<IVertex> GetDirectSuccessors(IVertex vertex)
    {
        var idsSeen = new HashSet<string>();
        foreach (var head in vertex.Tails)
        {
            if (head != null && idsSeen.Add(head.VertexId))
            {
                yield return GetVertex(head.VertexId);
            }
        }
    }

    /// <summary>
    /// Heads are numbered by their position in GetTailsPerHead, and each non-null tail gives one
    /// pair. A vertex using the default GetTailsPerHead produces only head index 0.
    /// </summary>
    public IEnumerable<(Head headInVertex, Head tailInAnotherVertex)> GetArcs()
    {
        foreach (var vertex in Vertices)
        {
            var tailsPerHead = vertex.GetTailsPerHead();
            for (var headIndex = 0; headIndex < tailsPerHead.Length; headIndex++)
            {
                var head = new Head(vertex.Id, headIndex);
                foreach (var tailAtOtherVertex in tailsPerHead[headIndex])
                {
                    if (tailAtOtherVertex != null) // connected
                    {
                        yield return (head, tailAtOtherVertex);
                    }
                }
            }
        }
    }

    public void RegisterVertexSource(ReadOnlyObservableCollection<IVertex> vertices)
    {
        ((INotifyCollectionChanged)vertices).CollectionChanged += (_, e) =>
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    // ToList copies the matches first because RemoveVertex changes the dictionary
                    // being enumerated.
                    foreach (var vertex in _vertexDictionary.Values.Where(x => x.Item2 == vertices).Select(x => x.Item1).ToList())
                    {
                        RemoveVertex(vertex, vertices);
                    }
                    foreach (IVertex vertex in vertices)
                    {
                        AddVertex(vertex, vertices);
                    }
                    break;
                case NotifyCollectionChangedAction.Add when e.NewItems != null:
                    foreach (IVertex vertex in e.NewItems)
                    {
                        AddVertex(vertex, vertices);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove when e.OldItems != null:
                    foreach (IVertex vertex in e.OldItems)
                    {
                        RemoveVertex(vertex, vertices);
                    }
                    break;
                // Move and Replace, and any Add or Remove that has no item list, all throw here.
                default:
                    throw Checker.NewWrongPlaceException();
            }
        };
        // Existing items are added after subscribing. A duplicate Id from any source makes TryAdd
        // return false, which MustBeTrue checks.
        foreach (IVertex vertex in vertices)
        {
            AddVertex(vertex, vertices);
        }
    }

    public void AddVertex(IVertex vertex, ReadOnlyObservableCollection<IVertex>? source = null)
    {
        _vertexDictionary.TryAdd(vertex.Id, (vertex, source)).MustBeTrue();
        _vertices.Add(vertex);
    }
    public void RemoveVertex(IVertex vertex, ReadOnlyObservableCollection<IVertex>? source = null)
    {
        // The collections are compared by reference, so a vertex added with no source can only be
        // removed with no source.
        Checker.MustBe(source == _vertexDictionary[vertex.Id].Source);
        _vertexDictionary.Remove(vertex.Id).MustBeTrue();
        _vertices.Remove(vertex).MustBeTrue();
    }

    public string ToText()
    {
        var stringBuilder = new StringBuilder();
        foreach (var vertex in Vertices)
        {
            stringBuilder.AppendLine($"{vertex} {vertex.Id}");
            foreach (var tail in vertex.Tails)
            {
                // Example: tail (B, 2) prints "  B 2", tail (B, -1) prints "  B", and a null tail
                // prints "  -".
                var tailString = tail == null
                    ? "-"
                    : tail.Index == -1
                        ? tail.VertexId
                        : $"{tail.VertexId} {tail.Index}";
                stringBuilder.AppendLine($"  {tailString}");
            }
        }

        return stringBuilder.ToString();
    }
}

public record Head(string VertexId, int Index) : IComparable
{
    private (string, int) ToTuple() => (VertexId, Index);

    public override string ToString()
    {
        return $"({VertexId} {Index})";
    }

    public int CompareTo(object? @object)
    {
        if (@object is not Head other)
        {
            throw Checker.NewWrongPlaceException();
        }
        // Orders by VertexId, using the default culture-sensitive string comparer, then by Index.
        // Order() relies on this to keep the predecessor walk deterministic.
        return Comparer<(string, int)>.Default.Compare(ToTuple(), other.ToTuple());
    }
}

public interface IVertex
{
    string Id { get; }
    ReadOnlyObservableCollection<Head> Tails { get; }

    /// <summary>
    /// Matches any tail that points to the destination's Id, whatever its Index.
    /// </summary>
    public bool HasArc(IVertex destinationVertex) => Tails.Any(head => head != null && head.VertexId == destinationVertex.Id);
    /// <summary>
    /// By default, all tails belong to a single head at index 0.
    /// </summary>
    public Head?[][] GetTailsPerHead() => [Tails.ToArray()];
}
