/*
 * The part of the ObservableEvents generator's output that the Widgets assembly calls: the
 * placeholder NullEvents type, and Events() for a Button, whose Click is exposed as an IObservable.
 * Each Subscribe attaches its own handler, and disposing the subscription removes it.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ReactiveMarbles.ObservableEvents
{
    sealed class NullEvents;

    internal static partial class ObservableGeneratorExtensions
    {
        public static RxButtonEvents Events(this Button item) => new(item);
    }

    class RxButtonEvents
    {
        readonly Button _data;

        public RxButtonEvents(Button data)
        {
            _data = data;
        }

        public IObservable<RoutedEventArgs> Click => Observable.Create((IObserver<RoutedEventArgs> obs) =>
        {
            RoutedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.Click += handler;
            return Disposable.Create(() => _data.Click -= handler);
        });
    }
}
