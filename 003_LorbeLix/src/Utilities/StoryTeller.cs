/*
 * Builds the confirmation text shown before removing heads. It names the dependents that read a
 * head directly and the other dependents that would also be affected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorbeLix.Graphs;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Utilities;

public static class StoryTeller
{
  public static string GetDeleteConfirmationText(
    string messagePrefix, IReadOnlyCollection<Head> heads, IReadOnlyCollection<IVertex> dependents)
  {
    return GetConfirmationText(messagePrefix, heads, dependents, "It is used by", "Deleting it would also impact");
  }

  public static string GetDeleteConfirmationTextForSumHeads(
    string messagePrefix, IReadOnlyCollection<Head> sumHeads, IReadOnlyCollection<IVertex> dependents)
  {
    return GetConfirmationText(
      messagePrefix,
      sumHeads,
      dependents,
      "One or more of the sum channels are used by",
      "Excluding them would also impact");
  }

  private static string GetConfirmationText(
    string messagePrefix,
    IReadOnlyCollection<Head> heads,
    IReadOnlyCollection<IVertex> dependents,
    string usedByPrefix,
    string implicitlyUsedByPrefix)
  {
    // Splits dependents by whether any of their tails is one of the given heads. Names under true
    // are direct users and names under false are the rest.
    var explicitlyUsedNames = dependents.ToLookup(
      dependent => dependent.Tails.Any(tail => heads.Contains(tail)), dependent => dependent.GetName());
    // When there is no direct user, the prefix is returned alone, even if other dependents exist.
    if (!explicitlyUsedNames[true].Any())
    {
      return messagePrefix;
    }

    var first = explicitlyUsedNames[true].Order().ToArray();
    var second = explicitlyUsedNames[false].Order().ToArray();
    // Example: heads {A}, where dependent X reads A and dependents Y and Z do not. The result is
    // the prefix, a blank line, "It is used by X.", two blank lines, then "Deleting it would also
    // impact:", a blank line, and Y and Z sorted on separate lines. One name stays inline, and
    // several names go in a list.
    var explicitlyUsedText = first.Length == 1
      ? $"{usedByPrefix} {first[0]}."
      : $"{usedByPrefix}:\n\n{string.Join(",\n", first)}.";
    if (second.Length == 0)
    {
      return $"{messagePrefix}\n\n{explicitlyUsedText}";
    }

    var implicitlyUsedText = second.Length == 1
      ? $"{implicitlyUsedByPrefix} {second[0]}."
      : $"{implicitlyUsedByPrefix}:\n\n{string.Join(",\n", second)}.";

    return $"{messagePrefix}\n\n{explicitlyUsedText}\n\n\n{implicitlyUsedText}";
  }
}
