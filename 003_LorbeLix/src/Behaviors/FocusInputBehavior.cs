/*
 * Gives keyboard focus to a TextBox when it loads and each time it becomes visible, and can also
 * select all of its text. Both events lead to FocusIfAppropriate, which first checks that the box
 * is visible and enabled. It then queues the focus at ContextIdle priority, so pending layout and
 * rendering work runs first, and checks again when the queued work runs.
 */
namespace LorbeLix.Behaviors;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Xaml.Behaviors;

/// <summary>
/// Behavior to focus an input such as a <see cref="TextBox"/>.
/// </summary>
public class FocusInputBehavior : Behavior<TextBox>
{
 /// <summary>
 /// When <c>true</c> the complete content text of the <see cref="TextBox"/> is selected.
 /// </summary>
 public bool SelectAll { get; set; } = false;

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Loaded += OnLoaded;
        AssociatedObject.IsVisibleChanged += OnIsVisibleChanged;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.Loaded -= OnLoaded;
        AssociatedObject.IsVisibleChanged -= OnIsVisibleChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FocusIfAppropriate();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible starts focusing; hiding the box is ignored.
        if (e.NewValue is bool visible && visible) FocusIfAppropriate();
    }

    private void FocusIfAppropriate()
    {
        // Check if behavior is still valid and not disconnected
        if (AssociatedObject == null) return;
            
        // Only focus if element is visible and enabled
        if (!AssociatedObject.IsVisible || !AssociatedObject.IsEnabled) return;

        // Use BeginInvoke instead of Dispatcher.Invoke to avoid blocking 
        AssociatedObject.Dispatcher.BeginInvoke(() =>
        {
            // Checked again because the box can be hidden or disabled between queuing this
            // callback and running it.
            if (!AssociatedObject.IsVisible || !AssociatedObject.IsEnabled) return;
            
            AssociatedObject.Focus();
            Keyboard.Focus(AssociatedObject);
            // Selection happens after focusing, so it applies to the box that now holds keyboard
            // focus.
            if (SelectAll)
                AssociatedObject.SelectAll();
        }, DispatcherPriority.ContextIdle);
    }
}
