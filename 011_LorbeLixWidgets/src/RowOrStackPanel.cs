/*
 * Places visible children in one row when their natural widths plus fixed gaps fit the available
 * width, and otherwise stacks them at full width. In the row, each child keeps its natural width.
 * Measure makes the choice and stores it, and arrange follows the stored choice.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.Widgets;

/// <summary>
/// A panel that arranges children as a Row (side-by-side) if they fit within the available width,
/// otherwise stacks them as a Column (vertical).
/// </summary>
public class RowOrStackPanel : Panel
{
    /// <summary>
    /// Spacing between elements in Row layout.
    /// </summary>
    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register("Spacing", typeof(double), typeof(RowOrStackPanel),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    private bool _isRow = true;

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = VisibleChildren().ToList();
        if (children.Count == 0) return new Size(0, 0);

        // Measure with infinite constraints
        foreach (var child in children)
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // N children have N − 1 gaps: widths 40 and 60 with spacing 8 need 108.
        double totalWidth = children.Sum(child => child.DesiredSize.Width) + Spacing * (children.Count - 1);

        // Unbounded width always satisfies this, giving a row.
        _isRow = totalWidth <= availableSize.Width;

        if (_isRow)
        {
            return new Size(totalWidth, children.Max(child => child.DesiredSize.Height));
        }
        else
        {
            // Children are re-measured at the available width so content can wrap; the column adds
            // no spacing.
            foreach (var child in children)
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            return new Size(
                children.Max(child => child.DesiredSize.Width),
                children.Sum(child => child.DesiredSize.Height));
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double offset = 0;

        foreach (var child in VisibleChildren())
        {
            if (_isRow)
            {
                // In a row, each child keeps its desired width and gets the full height.
                child.Arrange(new Rect(offset, 0, child.DesiredSize.Width, finalSize.Height));
                offset += child.DesiredSize.Width + Spacing;
            }
            else
            {
                child.Arrange(new Rect(0, offset, finalSize.Width, child.DesiredSize.Height));
                offset += child.DesiredSize.Height;
            }
        }

        return finalSize;
    }

    /// <summary>
    /// Collapsed children are skipped in both passes, so they take neither space nor a gap.
    /// </summary>
    private System.Collections.Generic.IEnumerable<UIElement> VisibleChildren() =>
        InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed);
}
