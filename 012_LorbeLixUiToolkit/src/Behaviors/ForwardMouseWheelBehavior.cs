/*
 * A closed combo box does not use mouse-wheel turns itself; they are re-raised on its visual
 * parent as a bubbling MouseWheel event so an enclosing scroll container scrolls instead.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorbeLix.UiToolkit.Behaviors;

/// <summary>
/// Forwards the mouse wheel of a closed ComboBox to its container.
/// An open ComboBox keeps the event.
/// </summary>
public class ForwardMouseWheelBehavior : Behavior<ComboBox>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewMouseWheel -= OnPreviewMouseWheel;
        base.OnDetaching();
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (AssociatedObject.IsDropDownOpen)
        {
            return;
        }

        // Marking the preview event handled stops the combo box from changing its selection on the
        // wheel. If there is no UIElement parent, the turn is simply consumed.
        e.Handled = true;

        if (VisualTreeHelper.GetParent(AssociatedObject) is not UIElement parent)
        {
            return;
        }

        // A new event is needed because the handled one cannot be resent. Source is set to the
        // combo box so handlers further up see where the turn came from.
        var forwarded = new MouseWheelEventArgs(
            e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = AssociatedObject
        };

        parent.RaiseEvent(forwarded);
    }
}
