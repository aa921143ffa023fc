/*
 * Tests for an attribute of type T, on a property through reflection or on a component-model
 * descriptor by scanning its attribute collection for any T instance.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace LorbeLix.Foundation
{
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
}
