/*
 * Tells whether a type implements an interface, found by the interface's full name.
 */
using System;

namespace LorbeLix.Foundation;

public static class TypeExtensions
{
    public static bool ImplementsInterface(this Type type, Type @interface)
    {
        Checker.MustBe(@interface.IsInterface);
        return type.GetInterface(@interface.FullName.NotNull()) is not null;
    }
}
