/*
 * Treats null and a list with zero items alike. Because it is an extension method, it can be
 * called on a null reference.
 */
using System.Collections.Generic;

namespace LorbeLix.Foundation
{
    public static class IsNullOrEmptyExtensions
    {
        public static bool IsNullOrEmpty<T>(this List<T> list)
        {
            return list == null || list.Count == 0;
        }
    }
}
