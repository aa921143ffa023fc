/*
 * Maps enum values to display text from their DescriptionAttribute, falling back to the value
 * name.
 */
using System.ComponentModel;
using System.Reflection;

namespace LorbeLix.Foundation;

public static class EnumExtensions
{
	public static string GetDescription(this Enum value)
	{
		// Values without a field of their own, such as undefined numbers or combined flags, throw
		// InvalidEnumArgumentException.
		return ((value.GetType().GetField(value.ToString()) ??
		         throw new InvalidEnumArgumentException())
			.GetCustomAttribute(typeof(DescriptionAttribute)) as DescriptionAttribute)?.Description
			?? value.ToString();
	}

	public static Dictionary<T, string> EnumNamedValues<T>() where T : Enum
	{
		var namedValues = new Dictionary<T, string>();
		// ReSharper disable once LoopCanBeConvertedToQuery
		foreach (T value in Enum.GetValues(typeof(T)))
		{
			namedValues.Add(value, value.GetDescription());
		}
		return namedValues;
	}
}
