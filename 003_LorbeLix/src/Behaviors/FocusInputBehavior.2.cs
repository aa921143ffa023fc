/*
 * Moves keyboard focus into the TextBox whenever it loads or becomes visible, optionally selecting
 * all of its text. Both triggers go through FocusIfAppropriate, which checks visibility and
 * enablement and then queues the focus at ContextIdle priority.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace LorbeLix.Behaviors;

public class FocusInputBehavior : Behavior<TextBox>
{
    /// <summary>
    /// When true, all of the text is selected right after focusing.
    /// </summary>
    public bool SelectAll { get; set; }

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
        // Only a change to visible triggers focusing; hiding the box does nothing.
        if (e.NewValue is bool and true)
        {
            FocusIfAppropriate();
        }
    }

    // Focus only when the element is visible and enabled
    private void FocusIfAppropriate()
    {
        if (AssociatedObject == null)
        {
            return;
        }

        if (!AssociatedObject.IsVisible || !AssociatedObject.IsEnabled)
        {
            return;
        }

        // Asynchronously focus after control tree has been properly updated
        AssociatedObject.Dispatcher.BeginInvoke(() =>
            {
                // Checked again because the box may have been hidden or disabled between queueing
                // and running.
                if (!AssociatedObject.IsVisible || !AssociatedObject.IsEnabled)
                {
                    return;
                }

                AssociatedObject.Focus();
                Keyboard.Focus(AssociatedObject);

                if (SelectAll)
                {
                    AssociatedObject.SelectAll();
                }
            },
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
