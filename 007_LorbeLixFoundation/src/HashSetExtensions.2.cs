/*
 * Adds the element when the flag is true and removes it otherwise, returning whether the set
 * changed.
 */
using System.Collections.Generic;

namespace LorbeLix.Foundation
{
    public static class HashSetExtensions
    {
        public static bool Update<T>(this HashSet<T> hashSet, T element, bool @in)
        {
            return @in ? hashSet.Add(element) : hashSet.Remove(element);
        }
    }
}
