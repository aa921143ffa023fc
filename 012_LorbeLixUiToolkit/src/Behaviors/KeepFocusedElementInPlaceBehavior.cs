/*
 * Watches each layout pass of the attached ScrollViewer in order to keep the focused content at
 * about the same height in the viewport. It picks an anchor from keyboard focus and records a
 * baseline of the anchor's vertical position, the scroll offset and the viewport height, which
 * later passes can be measured against.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorbeLix.UiToolkit.Behaviors;

/// <summary>
/// Keeps the focused element approximately stationary in the ScrollViewer's
/// viewport.
/// </summary>
public partial class KeepFocusedElementInPlaceBehavior : Behavior<ScrollViewer>
{
    private const double _tolerance = 0.5;

    private FrameworkElement? _anchor;
    private double _anchorOffsetInViewport;
    private double _baselineVerticalOffset;
    private double _baselineViewportHeight;
    /// <summary>
    /// Cleared by Rebaseline, so a new baseline drops any pending requested offset.
    /// </summary>
    private double? _requestedVerticalOffset;

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.LayoutUpdated += OnLayoutUpdated;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.LayoutUpdated -= OnLayoutUpdated;
        base.OnDetaching();
    }

    private void Rebaseline(FrameworkElement anchor)
    {
        _anchor = anchor;
        // The anchor's vertical distance from the top of the ScrollViewer at the moment of
        // rebaselining.
        _anchorOffsetInViewport = GetOffsetInViewport(anchor);
        _baselineVerticalOffset = AssociatedObject.VerticalOffset;
        _baselineViewportHeight = AssociatedObject.ViewportHeight;
        _requestedVerticalOffset = null;
    }

    private FrameworkElement? ResolveAnchor()
    {
        var scrollViewer = AssociatedObject;

        // Returns no anchor when focus is outside this viewer, on the viewer itself, or on an
        // element that is not a FrameworkElement.
        if (Keyboard.FocusedElement is not FrameworkElement focused ||
            focused == scrollViewer ||
            !focused.IsDescendantOf(scrollViewer))
        {
            return null;
        }

        // A scrollable nested ScrollViewer owns its own viewport, so it is
        // the more useful anchor for layout.
        var anchor = focused;
        var parent = VisualTreeHelper.GetParent(focused);

        // The walk goes upward from the focused element, so each scrollable ScrollViewer found
        // replaces the one before it and the outermost one, nearest this viewer, wins.
        while (parent is not null && parent != scrollViewer)
        {
            if (parent is ScrollViewer nested && nested.ScrollableHeight > 0)
            {
                anchor = nested;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return anchor;
    }

    private double GetOffsetInViewport(FrameworkElement anchor)
    {
        // Maps the anchor's top-left corner into this viewer's coordinates. The anchor must still
        // be a visual descendant of the viewer, because TransformToAncestor throws otherwise.
        return anchor
            .TransformToAncestor(AssociatedObject)
            .Transform(new Point(0, 0))
            .Y;
    }
}
