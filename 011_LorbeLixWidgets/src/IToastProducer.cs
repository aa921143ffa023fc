/*
 * Declares one member, an observable stream of ToastMessage values that implementers expose to
 * subscribers.
 */
using System.Reactive.Disposables;
using System.Windows;
using LorbeLix.Primitives.Interactions;

namespace LorbeLix.Widgets;

/// <summary>
/// Implemented by any type that provides toast notifications
/// through <see cref="ToastMessages"/>.
/// </summary>
public interface IToastProducer
{
    IObservable<ToastMessage> ToastMessages { get; }
}
