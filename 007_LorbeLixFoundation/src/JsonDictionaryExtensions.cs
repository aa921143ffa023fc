/*
 * Pulls typed values from a dictionary of parsed JSON elements without throwing. Each getter
 * returns null when the key is missing, when the element has the wrong JSON kind, or when a number
 * doesn't fit the target type.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace LorbeLix.Foundation
{
    public static class JsonDictionaryExtensions
    {
        public static string? GetSafeString(this Dictionary<string, JsonElement> dictionary, string key)
        {
            if (!dictionary.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // The kind check above ensures a string value, so the null-forgiving operator holds
            // here.
            return element.GetString()!;
        }

        public static ulong? GetSafeULong(this Dictionary<string, JsonElement> dictionary, string key)
        {
            if (!dictionary.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.Number)
            {
                return null;
            }

            // Negative, fractional or too-large numbers fail here, so -1 or 2.5 give null.
            if (!element.TryGetUInt64(out var value))
            {
                return null;
            }

            return value;
        }

        public static int[]? GetSafeIntArray(this Dictionary<string, JsonElement> dictionary, string key)
        {
            if (!dictionary.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var list = new List<int>();
            foreach (var e in element.EnumerateArray())
            {
                // One bad element voids the result: [1, "a"] or [1, 2.5] returns null rather than
                // a partial array, while [] returns an empty array.
                if (e.ValueKind != JsonValueKind.Number)
                {
                    return null;
                }

                if (!e.TryGetInt32(out var value))
                {
                    return null;
                }

                list.Add(value);
            }

            return list.ToArray();
        }
    }
}
