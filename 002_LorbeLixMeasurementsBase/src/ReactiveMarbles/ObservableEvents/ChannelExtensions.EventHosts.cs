/*
 * Declares an assembly attribute that names a type, and an Events extension on any value; Events
 * returns default(NullEvents), which is null.
 */
using System;
using ReactiveMarbles.ObservableEvents;

namespace ReactiveMarbles.ObservableEvents;

[AttributeUsage(AttributeTargets.Assembly)]
class GenerateStaticEventObservablesAttribute : Attribute
{
    public GenerateStaticEventObservablesAttribute(Type type)
    {
        Type = type;
    }

    public Type Type { get; }
}

sealed class NullEvents;

static class ObservableGeneratorExtensions
{
    public static NullEvents Events<T>(this T eventHost)
    {
        return default(NullEvents);
    }
}
