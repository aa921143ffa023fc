/*
 * Treats a null list and an empty list alike.
 */
namespace LorbeLix.Foundation;

public static class IsNullOrEmptyExtensions
{
	public static bool IsNullOrEmpty<T>(this List<T>? list) => list == null || list.Count == 0;
}
