/*
 * Exposes the events of one FrameworkElement that the program observes as IObservables, in the
 * shape of the ObservableEvents generator's output. Each Subscribe attaches its own handler, and
 * disposing the subscription removes it.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;

namespace ReactiveMarbles.ObservableEvents
{
    class RxFrameworkElementEvents
    {
        readonly FrameworkElement _data;

        public RxFrameworkElementEvents(FrameworkElement data)
        {
            _data = data;
        }

        public IObservable<KeyEventArgs> KeyDown => Observable.Create((IObserver<KeyEventArgs> obs) =>
        {
            KeyEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.KeyDown += handler;
            return Disposable.Create(() => _data.KeyDown -= handler);
        });

        public IObservable<RoutedEventArgs> LostFocus => Observable.Create((IObserver<RoutedEventArgs> obs) =>
        {
            RoutedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.LostFocus += handler;
            return Disposable.Create(() => _data.LostFocus -= handler);
        });
    }
}
