using SciChart.Charting.Model.DataSeries;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Linq.Expressions;
using SciChart.Data.Model;


namespace Charts;

public static class ObservablePropertyExtensions
{
    // Rx wrapper of DependencyPropertyDescriptor.AddValueChanged
    public static IObservable<T> ObserveDependencyProperty<T>(this DependencyObject target, DependencyProperty property)
    {
        // Emits the current value on subscribe, then again on every change, and removes the
        // handler when the subscription is disposed.
        return Observable.Create<T>(observer =>
        {
            // The descriptor is resolved for the runtime type, so properties added with AddOwner
            // are found.
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
            var handler = new EventHandler((_, _) =>
            {
                // Get property value
                var newValue = (T)descriptor.GetValue(target);
                // Push it to observer
                observer.OnNext(newValue);
            });

            // Subscribe
            descriptor.AddValueChanged(target, handler);
            // First invoke (like Observable.Return(value)...)
            observer.OnNext((T)descriptor.GetValue(target));

            // Return Disposable action (it will fire when subscription is disposing)
            return () =>
            {
                // Unsubscribe
                descriptor.RemoveValueChanged(target, handler);
            };
        });
    }
}
