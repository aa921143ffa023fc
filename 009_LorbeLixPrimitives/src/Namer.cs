/*
 * Produces names that do not clash with existing ones by treating a trailing '(n)' as a numeric
 * suffix, so 'Plot' and 'Plot (1)' both have root 'Plot' and suffix 1. MakeNameUnique parses the
 * name and gathers the suffixes already used by names with the same root, ignoring case. It then
 * keeps the name's own suffix if it is free, or else takes one past the largest. AssignUniqueNames
 * works separately and numbers repeats within one batch in order.
 */
using LorbeLix.Foundation;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorbeLix.Primitives;

public static partial class Namer {
    [StringSyntax(StringSyntaxAttribute.Regex)]
    private const string _suffixPattern = @"^(.+) *\((\d+)\)$";

    public static string MakeNameUnique(string name, IEnumerable<string> otherNames) {
        var parsed = MakeNameUniqueInner(name, otherNames);
        // Suffix 1 is shown bare. Given the others 'Plot' and 'Plot (2)', the name 'Plot' finds
        // suffixes {1, 2} with maximum 2, so the result is 'Plot (3)'.
        return parsed.suffix == 1 ? parsed.root : $"{parsed.root} ({parsed.suffix})";
    }

    public static void AssignUniqueNames<T>(
        this IEnumerable<T> objectsToName,
        Func<T, string> nameProducer,
        Action<T, string> nameSetter
    ) {
        var seenNames = new Dictionary<string, int>();
        foreach (var obj in objectsToName) {
            var actualName = nameProducer(obj);
            // Compares names case-sensitively, unlike MakeNameUnique, so three objects named 'A'
            // become 'A', 'A (2)' and 'A (3)'.
            if (!seenNames.TryAdd(actualName, 1)) {
                var baseName = actualName;
                do {
                    actualName = $"{baseName} ({++seenNames[baseName]})";
                } while (!seenNames.TryAdd(actualName, 1));
            }
            nameSetter(obj, actualName);
        }
    }

    private static (string root, ulong suffix) MakeNameUniqueInner(string name, IEnumerable<string> otherNames) {
        var parsed = Parse(name);
        var suffixes = GetSuffixes(parsed.root, otherNames);
        if (!suffixes.Contains(parsed.suffix)) {
            return parsed;
        }
        var max = suffixes.Max();
        // Only when ulong.MaxValue is already taken does the method search downward for the first
        // free suffix below it.
        if (max != ulong.MaxValue) {
            return (parsed.root, max + 1);
        }
        parsed.suffix = max - 1;
        while (suffixes.Contains(parsed.suffix)) {
            --parsed.suffix;
        }
        return parsed;
    }

    private static HashSet<ulong> GetSuffixes(string root, IEnumerable<string> otherNames) {
        var suffixes = new HashSet<ulong>();
        foreach (var name in otherNames) {
            var (otherName, suffix) = Parse(name);
            if (root.Equals(otherName, StringComparison.OrdinalIgnoreCase)) {
                suffixes.Add(suffix);
            }
        }
        return suffixes;
    }

    internal static (string root, ulong suffix) Parse(string name) {
        name = name.Trim();
        var match = RootSuffixRegex().Match(name);
        // A suffix too large for ulong fails TryParse, so the whole trimmed name becomes the root
        // with suffix 1.
        if (!match.Success || !ulong.TryParse(match.Groups[2].Value, out var suffix)) {
            return (name, 1);
        }
        return (match.Groups[1].Value, suffix);
    }

    [GeneratedRegex(_suffixPattern, RegexOptions.RightToLeft)]
    private static partial Regex RootSuffixRegex();
}
