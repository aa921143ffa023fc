/*
 * Declares an Events extension that returns the default NullEvents value for any object, and an
 * assembly-level attribute that only records a Type.
 */
using System;
using System.Collections.Immutable;
using System.Reactive.Linq;

namespace ReactiveMarbles.ObservableEvents
{
    internal static partial class ObservableGeneratorExtensions
    {
        public static NullEvents Events<T>(this T eventHost) => default;
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    internal class GenerateStaticEventObservablesAttribute : Attribute
    {
        public GenerateStaticEventObservablesAttribute(Type type) => Type = type;

        public Type Type { get; }
    }
}
