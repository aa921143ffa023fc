/*
 * Checks whether a type implements a given interface, looked up by its full name. The argument
 * must itself be an interface.
 */
using System;

namespace LorbeLix.Foundation
{
    public static class TypeExtensions
    {
        public static bool ImplementsInterface(this Type type, Type @interface)
        {
            Checker.MustBe(@interface.IsInterface);
            return type.GetInterface(@interface.FullName.NotNull()) != null;
        }
    }
}
