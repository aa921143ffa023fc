/*
 * Adds or removes an element by flag; returns whether the set changed.
 */
namespace LorbeLix.Foundation;

public static class HashSetExtensions
{
	public static bool Update<T>(this HashSet<T> hashSet, T element, bool @in)
	{
		return @in ? hashSet.Add(element) : hashSet.Remove(element);
	}
}
