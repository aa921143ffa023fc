/*
 * Generic shortcuts that ask whether a property or a component descriptor carries attribute T; the
 * descriptor form also matches subclasses of T.
 */
using System.ComponentModel;
using System.Reflection;

namespace LorbeLix.Foundation;

public static class AttributeExtensions
{
	public static bool IsDefined<T>(this PropertyInfo propertyInfo) where T : Attribute
	{
		return propertyInfo.IsDefined(typeof(T));
	}

	public static bool IsDefined<T>(this MemberDescriptor memberDescriptor) where T : Attribute
	{
		return memberDescriptor.Attributes.OfType<T>().Any();
	}
}
