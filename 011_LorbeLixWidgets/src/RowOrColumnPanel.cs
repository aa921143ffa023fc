/*
 * Arranges children either side by side in equal-width slots or stacked in equal-height slots. The
 * choice compares the available width divided by the child count with the widest child's natural
 * width, measured unconstrained. Measure caches that widest width so arrange can repeat the same
 * test against the final width. Every slot gets an equal share of the panel, whatever the child's
 * own size.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.Widgets;

/// <summary>
/// A panel that arranges children horizontally (Row) side-by-side if they fit
/// comfortably (assuming some natural width), otherwise vertically (Column).
/// </summary>
public class RowOrColumnPanel : Panel
{
    /// <summary>
    /// Filled by the unconstrained pass in MeasureOverride and read by ArrangeOverride for the
    /// row-or-column decision.
    /// </summary>
    private double _maxNaturalWidth = 0;
    private double _maxNaturalHeight = 0;
    private double _sumNaturalWidths = 0;

    protected override Size MeasureOverride(Size availableSize)
    {
        // The count includes every entry in InternalChildren, collapsed ones too, so each of them
        // is given a share of width or height.
        int count = InternalChildren.Count;
        if (count == 0)
        {
            return new Size(0, 0);
        }

        // Measure all children with infinite constraints to find their "natural" size.
        _maxNaturalWidth = 0;
        _maxNaturalHeight = 0;
        _sumNaturalWidths = 0;

        for (int i = 0; i < count; i++)
        {
            if (InternalChildren[i] is UIElement child)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size childDesired = child.DesiredSize;
                if (childDesired.Width > _maxNaturalWidth) _maxNaturalWidth = childDesired.Width;
                if (childDesired.Height > _maxNaturalHeight) _maxNaturalHeight = childDesired.Height;
                _sumNaturalWidths += childDesired.Width;
            }
        }

        bool isWidthInfinite = double.IsPositiveInfinity(availableSize.Width);
        bool isHeightInfinite = double.IsPositiveInfinity(availableSize.Height);

        // Decide Orientation for Rendering
        bool useRow = ShouldUseRow(availableSize.Width, count, _maxNaturalWidth);

        if (useRow)
        {
            // Row Layout (Side-by-Side)
            // If width is infinite, we take one widest-child slot per child.
            if (isWidthInfinite)
            {
                // Unbounded width reports the widest natural width times the count, so arrange's
                // equal split still gives each child its widest natural width and keeps the row.
                return new Size(_maxNaturalWidth * count, _maxNaturalHeight);
            }
            else
            {
                // We fit within the width. Measure children with their available share to determine Height.
                double childWidth = availableSize.Width / count;
                // Each child is re-measured at its equal share so wrapping content reports the
                // height it needs at that width; the panel takes the full available width.
                double maxHeight = 0;

                for (int i = 0; i < count; i++)
                {
                    if (InternalChildren[i] is UIElement child)
                    {
                        // Measure with fixed width to let them wrap/compute their height if needed
                        child.Measure(new Size(childWidth, availableSize.Height));
                        if (child.DesiredSize.Height > maxHeight) maxHeight = child.DesiredSize.Height;
                    }
                }

                double height = isHeightInfinite ? maxHeight : Math.Min(maxHeight, availableSize.Height);
                return new Size(availableSize.Width, height);
            }
        }
        else
        {
            // Column Layout (Stacked below each other)

            if (isHeightInfinite)
            {
                // Every child gets the height of the tallest child
                double maxHeight = 0;
                // The reported height is the tallest child times the count, matching the
                // equal-height slots arrange hands out; three children at most 40 tall report 120.
                double maxWidth = 0;
                for (int i = 0; i < count; i++)
                {
                    if (InternalChildren[i] is UIElement child)
                    {
                        // Measure with infinite height to get natural size
                        child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                        maxWidth = Math.Max(child.DesiredSize.Width, maxWidth);
                        maxHeight = Math.Max(child.DesiredSize.Height, maxHeight);
                    }
                }
                return new Size(isWidthInfinite ? maxWidth : availableSize.Width, maxHeight * count);
            }
            else
            {
                // Distribute Height
                double childHeight = availableSize.Height / count;
                // Each child is measured at an equal share of the height, and the panel reports
                // the full available height.
                double maxWidth = 0;
                for (int i = 0; i < count; i++)
                {
                    if (InternalChildren[i] is UIElement child)
                    {
                        child.Measure(new Size(availableSize.Width, childHeight));
                        if (child.DesiredSize.Width > maxWidth) maxWidth = child.DesiredSize.Width;
                    }
                }
                double width = isWidthInfinite ? maxWidth : availableSize.Width;
                return new Size(width, availableSize.Height);
            }
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int count = InternalChildren.Count;
        if (count == 0) return finalSize;

        bool useRow = ShouldUseRow(finalSize.Width, count, _maxNaturalWidth);

        if (useRow)
        {
            // Equal-width slots at the full final height; three children in width 300 get slots
            // 100 wide.
            double width = finalSize.Width / count;
            double x = 0;
            for (int i = 0; i < count; i++)
            {
                if (InternalChildren[i] is UIElement child)
                {
                    child.Arrange(new Rect(x, 0, width, finalSize.Height));
                    x += width;
                }
            }
        }
        else
        {
            double height = finalSize.Height / count;
            double y = 0;
            for (int i = 0; i < count; i++)
            {
                if (InternalChildren[i] is UIElement child)
                {
                    child.Arrange(new Rect(0, y, finalSize.Width, height));
                    y += height;
                }
            }
        }

        return finalSize;
    }

    /// <summary>
    /// Row is chosen when width is unbounded or when each equal share is at least the widest
    /// natural width. Width 300 with 3 children and widest 120 gives 100 &lt; 120, so column; width
    /// 400 gives about 133, so row. Zero children also counts as row.
    /// </summary>
    private static bool ShouldUseRow(double availableWidth, int count, double maxNaturalChildWidth)
    {
        if (count <= 0) return true;
        if (double.IsPositiveInfinity(availableWidth)) return true; // Infinite width -> Row

        double widthPerChild = availableWidth / count;

        // "always [arranged next to each other] if we have enough space, so that our natural
        // size (=assuming a certain width) fits."
        // We compare the allocated width per child against the widest child's natural width.
        return widthPerChild >= maxNaturalChildWidth;
    }
}
