/*
 * Turns a button into a drop-down opener: a click opens the ContextMenu set in DropDown,
 * positioned relative to the clicked button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;

namespace LorbeLix.Behaviors;

public class DropDownButtonBehavior : Behavior<ButtonBase>
{
    public static readonly DependencyProperty DropDownProperty = DependencyProperty.Register(
        nameof(DropDown),
        typeof(ContextMenu),
        typeof(DropDownButtonBehavior));

    public ContextMenu DropDown
    {
        get => (ContextMenu) GetValue(DropDownProperty);
        set => SetValue(DropDownProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Click += OnButtonClick;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Click -= OnButtonClick;
        base.OnDetaching();
    }

    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        // With no menu set, the click is left unhandled and continues as usual.
        if (DropDown == null)
        {
            return;
        }

        // PlacementTarget is set on every click, so one menu can be shared by several buttons and
        // still opens at the one that was clicked.
        DropDown.PlacementTarget = AssociatedObject;
        DropDown.IsOpen = true;
        // Marking the click handled stops it from bubbling to ancestor handlers.
        e.Handled = true;
    }
}
