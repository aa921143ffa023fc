/*
 * While the mouse is over the attached element, sets an inheritable hover flag on its nearest
 * ItemsControl ancestor, so every element inside that ItemsControl sees one shared value.
 * MouseEnter finds the ancestor and stores it in _hoveredScope. MouseLeave and Unloaded both call
 * ClearHover, which removes the flag from that same ancestor and forgets it. IsHovered is
 * registered with Inherits, so a value set on the ItemsControl flows down to its descendants
 * without any binding on each item.
 */
namespace LorbeLix.Behaviors;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

/// <summary>
/// Behavior to make the binding to the enabled state of individual tracks within a group of tracks.
/// </summary>
public class SharedHoverBehavior : Behavior<FrameworkElement>
{
    /// <summary>
    /// Gets a value indicating whether the mouse is currently hovering or not.
    /// It is bindable by multiple controls within the same visual tree.
    /// If combined with "IsEnabled", it should be implemented as followed:
    /// "IsEnabled="{Binding Path=(behaviors:SharedHoverBehavior.IsHovered), RelativeSource={RelativeSource AncestorType=ItemsControl}}"
    /// </summary>
    public static readonly DependencyProperty IsHoveredProperty =
        DependencyProperty.RegisterAttached("IsHovered", typeof(bool), typeof(SharedHoverBehavior),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Gets a value indicating whether the mouse is currently hovering or not.
    /// It is bindable by multiple controls within the same visual tree.
    /// If combined with "IsEnabled", it should be implemented as followed:
    /// "IsEnabled="{Binding Path=(behaviors:SharedHoverBehavior.IsHovered), RelativeSource={RelativeSource AncestorType=ItemsControl}}"
    /// </summary>
    public static bool GetIsHovered(DependencyObject element)
    {
        return (bool)element.GetValue(IsHoveredProperty);
    }

    /// <summary>
    /// Gets a value indicating whether the mouse is currently hovering or not.
    /// It is bindable by multiple controls within the same visual tree.
    /// If combined with "IsEnabled", it should be implemented as followed:
    /// "IsEnabled="{Binding Path=(behaviors:SharedHoverBehavior.IsHovered), RelativeSource={RelativeSource AncestorType=ItemsControl}}"
    /// </summary>
    public static void SetIsHovered(DependencyObject element, bool value)
    {
        element.SetValue(IsHoveredProperty, value);
    }
    
    /// <summary>
    /// The ItemsControl whose flag this element set. It is stored so that ClearHover clears the
    /// same control that received the flag without walking the tree again.
    /// </summary>
    private ItemsControl _hoveredScope;

    /// <exclude/>
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.MouseEnter += OnMouseEnter;
        AssociatedObject.MouseLeave += OnMouseLeave;
        AssociatedObject.Unloaded += OnUnloaded;
    }

    /// <exclude/>
    protected override void OnDetaching()
    {
        AssociatedObject.MouseEnter -= OnMouseEnter;
        AssociatedObject.MouseLeave -= OnMouseLeave;
        AssociatedObject.Unloaded -= OnUnloaded;
        base.OnDetaching();
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        _hoveredScope = FindScope();
        // FindScope returns null when no ItemsControl ancestor exists, and then no flag is set.
        _hoveredScope?.SetValue(IsHoveredProperty, true);
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        ClearHover();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Clearing on unload as well means a flag set by this element does not stay on the scope
        // after the element leaves the tree.
        ClearHover();
    }

    private void ClearHover()
    {
        // ClearValue is used instead of setting false, so the ItemsControl goes back to its
        // default or inherited value.
        _hoveredScope?.ClearValue(IsHoveredProperty);
        _hoveredScope = null;
    }

    private ItemsControl FindScope()
    {
        DependencyObject current = AssociatedObject;
        // The walk starts at the element itself, so an ItemsControl with this behavior attached is
        // its own scope. It climbs visual parents until it finds an ItemsControl or passes the
        // root, where current becomes null and the cast returns null.
        while (current is not null && current is not ItemsControl)
            current = VisualTreeHelper.GetParent(current);
        return (ItemsControl)current;
    }
}
