/*
 * Declares a source that exposes toast messages as an observable stream for subscribers.
 */
using System;
using System.Reactive.Subjects;
using LorbeLix.Primitives.Interactions;

namespace LorbeLix.Widgets;

public interface IToastProducer
{
    public IObservable<ToastMessage> ToastMessages { get; }
}
