/*
 * Walks the WPF logical and visual trees. The parent methods start at the object's parent, not at
 * the object itself, and return the nearest ancestor of type T, or null once the root is passed.
 * Descendants lazily yields visual descendants of type T in depth-first pre-order, and
 * ForEachDescendent drives it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace LorbeLix;

public static class TreeHelperExtensions
{
    public static T? GetLogicalParent<T>(this DependencyObject @object)
        where T : DependencyObject
    {
        for (var parent = LogicalTreeHelper.GetParent(@object); parent is not null; parent = LogicalTreeHelper.GetParent(parent))
            if (parent is T target)
                return target;
        return null;
    }

    public static T? GetVisualParent<T>(this DependencyObject @object)
        where T : DependencyObject
    {
        for (var parent = VisualTreeHelper.GetParent(@object); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is T target)
                return target;
        return null;
    }

    public static IEnumerable<T> Descendants<T>(this DependencyObject @object)
        where T : DependencyObject
    {
        // The child count is read again on each pass, so children added or removed during
        // enumeration change what is visited.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(@object); i++)
        {
            var child = VisualTreeHelper.GetChild(@object, i);
            if (child is T target)
                yield return target;
            foreach (var descendant in Descendants<T>(child))
                yield return descendant;
        }
    }

    public static void ForEachDescendent<T>(this DependencyObject @object, Action<T> action)
        where T : DependencyObject
    {
        // The action runs as each match is found, while the walk is still in progress.
        foreach (var descendant in Descendants<T>(@object))
            action(descendant);
    }
}
