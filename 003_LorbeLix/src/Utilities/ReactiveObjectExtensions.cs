/*
 * RaiseAndSetIfChanged for properties that own their value: the value replaced is disposed.
 */
using System.Runtime.CompilerServices;
using ReactiveUI;

namespace LorbeLix.Utilities;

public static class ReactiveObjectExtensions
{
    public static TRet RaiseAndSetAndDisposeIfChanged<TObj, TRet>(this TObj reactiveObject, ref TRet backingField, TRet newValue, [CallerMemberName] string? propertyName = null)
        where TObj : IReactiveObject
        where TRet : IDisposable?
    {
        var oldValue = backingField;
        // Equal values leave everything alone, so setting the current instance again neither
        // raises nor disposes it. newValue is returned either way.
        if (EqualityComparer<TRet>.Default.Equals(oldValue, newValue))
        {
            return newValue;
        }

        reactiveObject.RaiseAndSetIfChanged(ref backingField, newValue, propertyName);
        // The old value is disposed only after the change is raised; a null old value is skipped.
        oldValue?.Dispose();
        return newValue;
    }
}
