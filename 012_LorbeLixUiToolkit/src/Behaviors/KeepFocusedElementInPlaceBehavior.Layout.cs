/*
 * The layout pass of KeepFocusedElementInPlaceBehavior: when the focused content has moved in the
 * viewport since the baseline, the viewer scrolls by the same amount; a scroll that the user made
 * (the viewport kept its height) becomes the new baseline instead.
 */
using System.Windows;

namespace LorbeLix.UiToolkit.Behaviors;

public partial class KeepFocusedElementInPlaceBehavior
{
    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        var scrollViewer = AssociatedObject;
        var anchor = ResolveAnchor();
        if (anchor is null)
        {
            _anchor = null;
            return;
        }

        if (anchor != _anchor)
        {
            Rebaseline(anchor);
            return;
        }

        var offset = scrollViewer.VerticalOffset;
        if (_requestedVerticalOffset is { } requested)
        {
            // The scroll asked for last time has landed and is the new baseline.
            if (Math.Abs(offset - requested) <= _tolerance)
            {
                Rebaseline(anchor);
            }
            return;
        }

        if (Math.Abs(scrollViewer.ViewportHeight - _baselineViewportHeight) <= _tolerance &&
            Math.Abs(offset - _baselineVerticalOffset) > _tolerance)
        {
            Rebaseline(anchor);
            return;
        }

        var target = Math.Clamp(offset + GetOffsetInViewport(anchor) - _anchorOffsetInViewport, 0, scrollViewer.ScrollableHeight);
        if (Math.Abs(target - offset) <= _tolerance)
        {
            return;
        }

        _requestedVerticalOffset = target;
        scrollViewer.ScrollToVerticalOffset(target);
    }
}
