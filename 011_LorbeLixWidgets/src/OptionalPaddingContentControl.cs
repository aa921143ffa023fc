/*
 * Lays out a single content child so that its padding is kept while the content fits, and is given
 * up when the content's desired size exceeds the space inside the padding. The space given up is
 * split between the two opposite sides. Only arrangement is overridden, so measuring stays with
 * the base control. The child's rectangle is worked out per axis from its desired size and the
 * padding.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.Widgets;

/// <summary>
/// Content control whose padding gives way when the content does not fit.
/// </summary>
public class OptionalPaddingContentControl : ContentControl
{
    static OptionalPaddingContentControl()
    {
        // A padding change re-arranges this control and re-measures its parent, and turning off
        // tab stop and focus makes keyboard navigation skip the wrapper.
        PaddingProperty.OverrideMetadata(typeof(OptionalPaddingContentControl), new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure));
        IsTabStopProperty.OverrideMetadata(typeof(OptionalPaddingContentControl), new FrameworkPropertyMetadata(false));
        FocusableProperty.OverrideMetadata(typeof(OptionalPaddingContentControl), new FrameworkPropertyMetadata(false));
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        var padding = Padding;
        double horizontalPadding = padding.Left + padding.Right;
        double verticalPadding = padding.Top + padding.Bottom;

        if (VisualChildrenCount > 0 && GetVisualChild(0) is UIElement child)
        {
            double contentWidth = child.DesiredSize.Width;
            double contentHeight = child.DesiredSize.Height;

            double availableWidth = Math.Max(0, arrangeBounds.Width - horizontalPadding);
            double availableHeight = Math.Max(0, arrangeBounds.Height - verticalPadding);

            double finalWidth = availableWidth;
            double finalHeight = availableHeight;
            double offsetX = padding.Left;
            double offsetY = padding.Top;

            // Allow the child to expand into the padding area.
            if (contentWidth > availableWidth)
            {
                // Example: width 100, padding 10 on each side and content 90 give 80 available,
                // final width 90, overflow 10 and left offset 10 × 10/20 = 5, so each side keeps
                // half its padding; content wider than 100 gets width 100 at offset 0.
                finalWidth = Math.Min(contentWidth, arrangeBounds.Width);
                double overflow = arrangeBounds.Width - finalWidth;
                offsetX = horizontalPadding != 0 ? padding.Left * (overflow / horizontalPadding) : 0;
            }

            if (contentHeight > availableHeight)
            {
                finalHeight = Math.Min(contentHeight, arrangeBounds.Height);
                double overflow = arrangeBounds.Height - finalHeight;
                offsetY = verticalPadding != 0 ? padding.Top * (overflow / verticalPadding) : 0;
            }

            child.Arrange(new Rect(offsetX, offsetY, finalWidth, finalHeight));
        }

        return arrangeBounds;
    }
}
