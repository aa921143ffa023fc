/*
 * Arranges its single visual child inside Padding, but when the child's desired size does not fit
 * inside the padding, it gives up padding in proportion to each side so the child can grow.
 * Padding defaults to zero and triggers a re-arrange of this control and a re-measure of its
 * parent. The control itself is neither focusable nor a tab stop.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.Widgets
{
    public class OptionalPaddingContentControl : ContentControl
    {
        static OptionalPaddingContentControl()
        {
            PaddingProperty.OverrideMetadata(typeof(OptionalPaddingContentControl), new FrameworkPropertyMetadata(new Thickness(), FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure));
            IsTabStopProperty.OverrideMetadata(typeof(OptionalPaddingContentControl), new FrameworkPropertyMetadata(false));
            FocusableProperty.OverrideMetadata(typeof(OptionalPaddingContentControl), new FrameworkPropertyMetadata(false));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            var padding = Padding;
            var horizontalPadding = padding.Left + padding.Right;
            var verticalPadding = padding.Top + padding.Bottom;

            if (VisualChildrenCount > 0)
            {
                if (GetVisualChild(0) is UIElement child)
                {
                    var childWidth = child.DesiredSize.Width;
                    var childHeight = child.DesiredSize.Height;
                    // Clamped at zero, so padding larger than the bounds never gives a negative
                    // size.
                    var availableWidth = System.Math.Max(0, arrangeBounds.Width - horizontalPadding);
                    var availableHeight = System.Math.Max(0, arrangeBounds.Height - verticalPadding);
                    var targetWidth = availableWidth;
                    var targetHeight = availableHeight;    
                    var paddingLeft = padding.Left;
                    var paddingTop = padding.Top;

                    // Example: bounds width 100 and padding 10 left, 30 right leave 60 available,
                    // but the child wants 80; it gets 80, the remaining 20 is split 10:30, so the
                    // left offset is 5 and the right gap 15.
                    if (childWidth > availableWidth)
                    {
                        targetWidth = System.Math.Min(childWidth, arrangeBounds.Width);
                        var diff = arrangeBounds.Width - targetWidth;
                        paddingLeft = horizontalPadding > 0 ? padding.Left * (diff / horizontalPadding) : 0;
                    }

                    if (childHeight > availableHeight)
                    {
                        targetHeight = System.Math.Min(childHeight, arrangeBounds.Height);
                        var diff = arrangeBounds.Height - targetHeight;
                        paddingTop = verticalPadding > 0 ? padding.Top * (diff / verticalPadding) : 0;
                    }

                    child.Arrange(new Rect(paddingLeft, paddingTop, targetWidth, targetHeight));
                }
            }

            // The full bounds are claimed whatever size the child gets.
            return arrangeBounds;
        }
    }
}
