/*
 * Mirrors the element's IsEnabled into its Visibility, collapsing the element while it is disabled
 * and showing it while enabled, through a ReactiveUI subscription that is disposed on detach.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using Microsoft.Xaml.Behaviors;
using ReactiveUI;

namespace LorbeLix.Behaviors;

public class HideWhenCommandDisabledBehavior : Behavior<FrameworkElement>
{
    private IDisposable _subscription;

    protected override void OnAttached()
    {
        base.OnAttached();
        // WhenAnyValue emits the current value first, so Visibility is set at attach time. Each
        // later change overwrites any Visibility set elsewhere.
        _subscription = AssociatedObject
            .WhenAnyValue(o => o.IsEnabled)
            .Select(enabled => enabled ? Visibility.Visible : Visibility.Collapsed)
            .BindTo(AssociatedObject, o => o.Visibility);
    }

    protected override void OnDetaching()
    {
        _subscription?.Dispose();
        base.OnDetaching();
    }
}
