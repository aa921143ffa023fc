/*
 * Opens a ContextMenu when a button is clicked. On Click the menu held in DropDown is placed
 * against the button and opened, and nothing happens when DropDown is null.
 */
namespace LorbeLix.Behaviors;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;

/// <summary>
/// A <see cref="ContextMenu"/> is assigned to the <see cref="DropDownButtonBehavior"/> <see cref="ButtonBase"/>.
/// The <see cref="ContextMenu"/> opens up on left button click event, it can be customized for individual needs.
/// </summary>
public class DropDownButtonBehavior : Behavior<ButtonBase>
{
    /// <summary>
    /// Identifies the <see cref="DropDown"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty DropDownProperty
        = DependencyProperty.Register(nameof(DropDown), typeof(ContextMenu), typeof(DropDownButtonBehavior));

    /// <summary>
    /// Gets or sets the <see cref="ContextMenu"/> to be displayed within this behavior.
    /// </summary>
    public ContextMenu DropDown
    {
        get => (ContextMenu)GetValue(DropDownProperty);
        set => SetValue(DropDownProperty, value);
    }

    /// <exclude/>
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Click += OnButtonClick;
    }

    /// <exclude/>
    protected override void OnDetaching()
    {
        AssociatedObject.Click -= OnButtonClick;
        base.OnDetaching();
    }

    /// <summary>
    /// Open the context menu on button click event.
    /// </summary>
    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        var menu = DropDown;
        if (menu is null)
            return;
        // PlacementTarget is set on every click, so the menu always opens at the button that was
        // clicked, even when one menu is assigned to several buttons.
        menu.PlacementTarget = AssociatedObject;
        menu.IsOpen = true;
        // Marks the Click as handled, so ancestors listening for the routed Click event do not
        // react to it as well.
        e.Handled = true;
    }
}
