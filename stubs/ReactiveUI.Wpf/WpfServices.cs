/*
 * Stand-in (stubs/ReactiveUI.Wpf): the services through which ReactiveUI 20.1.1 reaches WPF, registered
 * by ReactiveUIBuilder.WithWpf(). A FrameworkElement is active while it is loaded (a window until it
 * closes); a dependency property reports its changes to WhenAnyValue and Bind; an ItemsControl bound by
 * OneWayBind without an item template shows each item through a ViewModelViewHost.
 */
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ReactiveUI;

/// <summary>
/// Activation here follows only Loaded, Unloaded and a window's Closed event; ReactiveUI's own WPF
/// fetcher also takes IsHitTestVisible into account, so an element that is loaded but not hit-test
/// visible counts as active in this stub.
/// </summary>
public sealed class ActivationForViewFetcher : IActivationForViewFetcher
{
    public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

    public IObservable<bool> GetActivationForView(IActivatableView view)
    {
        if (view is not FrameworkElement element)
            return Observable.Empty<bool>();

        var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
            h => element.Loaded += h, h => element.Loaded -= h).Select(_ => true);
        var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
            h => element.Unloaded += h, h => element.Unloaded -= h).Select(_ => false);
        var closed = element is Window window
            ? Observable.FromEventPattern(h => window.Closed += h, h => window.Closed -= h).Select(_ => false)
            : Observable.Never<bool>();
        return loaded.Merge(unloaded).Merge(closed).StartWith(element.IsLoaded).DistinctUntilChanged();
    }
}

public sealed class DependencyObjectObservableForProperty : ICreatesObservableForProperty
{
    public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
        => !beforeChanged && typeof(DependencyObject).IsAssignableFrom(type) && FindProperty(type, propertyName) is not null ? 4 : 0;

    public IObservable<IObservedChange<object?, object?>> GetNotificationForProperty(
        object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
    {
        var descriptor = DependencyPropertyDescriptor.FromProperty(FindProperty(sender.GetType(), propertyName)!, sender.GetType());
        return Observable.Create<IObservedChange<object?, object?>>(observer =>
        {
            EventHandler handler = (_, _) => observer.OnNext(new ObservedChange<object?, object?>(sender, expression, default));
            descriptor.AddValueChanged(sender, handler);
            return Disposable.Create(() => descriptor.RemoveValueChanged(sender, handler));
        });
    }

    private static DependencyProperty? FindProperty(Type type, string propertyName)
        => type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
            ?.GetValue(null) as DependencyProperty;
}

public sealed class AutoDataTemplateBindingHook : IPropertyBindingHook
{
    private static readonly Lazy<DataTemplate> ItemTemplate = new(() =>
    {
        var host = new FrameworkElementFactory(typeof(ViewModelViewHost));
        host.SetBinding(ViewModelViewHost.ViewModelProperty, new Binding());
        return new DataTemplate { VisualTree = host };
    });

    public bool ExecuteHook(object? source, object target, Func<IObservedChange<object, object>[]> getCurrentViewModelProperties,
        Func<IObservedChange<object, object>[]> getCurrentViewProperties, BindingDirection direction)
    {
        var viewProperty = getCurrentViewProperties().LastOrDefault();
        if (viewProperty?.Sender is ItemsControl itemsControl
            && viewProperty.GetPropertyName() == nameof(ItemsControl.ItemsSource)
            && itemsControl.ItemTemplate is null
            && itemsControl.ItemTemplateSelector is null
            && string.IsNullOrEmpty(itemsControl.DisplayMemberPath))
            itemsControl.ItemTemplate = ItemTemplate.Value;
        return true;
    }
}
