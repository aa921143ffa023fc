/*
 * Produces one stream that fires whenever the element gets an Enter key press or loses focus;
 * other keys are filtered out before the two event streams merge.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using static ReactiveMarbles.ObservableEvents.ObservableGeneratorExtensions;

namespace LorbeLix.Primitives;

#nullable disable annotations

public static class FrameworkElementExtensions {
    public static IObservable<RoutedEventArgs> UpdateOnEnterAndLostFocus(this FrameworkElement @this) =>
        @this.Events().KeyDown.Where(x => x.Key == Key.Enter)
        .Merge(@this.Events().LostFocus);
}
