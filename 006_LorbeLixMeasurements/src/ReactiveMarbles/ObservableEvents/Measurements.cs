/*
 * Provides an Events extension that returns a default NullEvents for any object, plus an assembly
 * attribute holding a Type.
 */
using System;

namespace ReactiveMarbles.ObservableEvents
{
    internal static class ObservableGeneratorExtensions
    {
        public static NullEvents Events<T>(this T eventHost) => default;
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    class GenerateStaticEventObservablesAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }
}
