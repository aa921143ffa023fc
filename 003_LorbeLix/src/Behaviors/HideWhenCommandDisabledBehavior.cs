/*
 * Collapses a FrameworkElement whenever it is disabled and shows it again when it is enabled.
 * ReactiveUI observes IsEnabled, maps true to Visible and false to Collapsed, and binds the result
 * back to the element's Visibility.
 */
namespace LorbeLix.Behaviors;

using System;
using System.Reactive.Linq;
using System.Windows;
using Microsoft.Xaml.Behaviors;
using ReactiveUI;

public class HideWhenCommandDisabledBehavior : Behavior<FrameworkElement>
{
    private IDisposable _subscription;

    protected override void OnAttached()
    {
        base.OnAttached();
        _subscription = AssociatedObject.WhenAnyValue(o => o.IsEnabled)
            .Select(enabled => enabled ? Visibility.Visible : Visibility.Collapsed)
            .BindTo(AssociatedObject, o => o.Visibility);
    }

    protected override void OnDetaching()
    {
        // Disposing the subscription stops the IsEnabled observation, so Visibility is no longer
        // changed after detaching.
        _subscription?.Dispose();
        base.OnDetaching();
    }
}
