/*
 * Builds delete and exclude confirmation messages for graph vertices. Each method splits
 * predecessors into names that depend directly on the target and names affected only indirectly,
 * sorts both, and appends them after the caller's prefix. With no direct dependents, only the
 * prefix is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Utilities;

public static class StoryTeller
{
    public static string GetDeleteConfirmationText(string messagePrefix, IVertex vertex, List<IVertex> predecessors)
    {
        // The list must begin with the vertex itself; that entry is skipped below so it is never
        // reported as its own dependent.
        Checker.MustBe(vertex == predecessors.First());

        // Names of predecessors where HasArc(vertex) holds go under true, the rest under false; a
        // missing key yields an empty group, so both lookups are safe.
        var explanations = predecessors.Skip(1).ToLookup(predecessor => predecessor.HasArc(vertex), predecessor => predecessor.GetName());
        
        if (!explanations[true].Any())
        {
            return messagePrefix;
        }

        var directSuccessors = explanations[true].Order().ToArray();
        var indirectSuccessors = explanations[false].Order().ToArray();

        // One name gives an inline sentence; more are listed one per line, so names B and A become
        // "A,\nB.".
        string directLine = directSuccessors.Length == 1
            ? $"It is used by {directSuccessors[0]}."
            : "It is used by:\n\n" + string.Join(",\n", directSuccessors) + ".";
        
        if (indirectSuccessors.Length == 0)
        {
            return $"{messagePrefix}\n\n{directLine}";
        }
        
        string indirectLine = indirectSuccessors.Length == 1
            ? $"Deleting it would also impact {indirectSuccessors[0]}."
            : "Deleting it would also impact:\n\n" + string.Join(",\n", indirectSuccessors) + ".";
            
        return $"{messagePrefix}\n\n{directLine}\n\n\n{indirectLine}";
    }

    public static string GetDeleteConfirmationTextForSumHeads(string messagePrefix, List<Head> sumHeads, List<IVertex> predecessors)
    {
        // The list has no leading target to skip here, and duplicates are dropped first; a
        // predecessor is direct when any of its Tails is among the sum heads.
        var explanations = predecessors.ToHashSet().ToLookup(predecessor => predecessor.Tails.Any(head => sumHeads.Contains(head.NotNull())), predecessor => predecessor.GetName());
        
        if (!explanations[true].Any())
        {
            return messagePrefix;
        }
        
        var directSuccessors = explanations[true].Order().ToArray();
        var indirectSuccessors = explanations[false].Order().ToArray();

        string directLine = directSuccessors.Length == 1
            ? $"One or more of the sum channels are used by {directSuccessors[0]}."
            : "One or more of the sum channels are used by:\n\n" + string.Join(",\n", directSuccessors) + ".";
        
        if (indirectSuccessors.Length == 0)
        {
            return $"{messagePrefix}\n\n{directLine}";
        }
        
        string indirectLine = indirectSuccessors.Length == 1
            ? $"Excluding them would also impact {indirectSuccessors[0]}."
            : "Excluding them would also impact:\n\n" + string.Join(",\n", indirectSuccessors) + ".";
            
        return $"{messagePrefix}\n\n{directLine}\n\n\n{indirectLine}";
    }
}
