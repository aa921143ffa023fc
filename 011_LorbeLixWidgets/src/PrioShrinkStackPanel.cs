/*
 * Stacks children along the panel's orientation and, when their natural sizes overflow the main
 * axis, takes the shortfall from children in order of an attached shrink priority, never below a
 * child's MinWidth or MinHeight plus margin. Measure first sizes every child unconstrained on the
 * main axis and records a per-child baseline list. If space is short, it computes allocations and
 * re-measures each child at its allocation. Arrange recomputes the allocations from the stored
 * baselines and the final size, so it depends on a measure having run first.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.Widgets;

/// <summary>
/// A stack panel that distributes any shrinkage according to child priority.
/// </summary>
public class PrioShrinkStackPanel : StackPanel
{
    // Custom shrink priority per child
    public static readonly DependencyProperty ShrinkPriorityProperty =
        DependencyProperty.RegisterAttached(
            "ShrinkPriority",
            typeof(int),
            typeof(PrioShrinkStackPanel),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Larger values shrink first, ties fall back to child order, and negative values shrink only
    /// after children with the default 0.
    /// </summary>
    public static void SetShrinkPriority(DependencyObject element, int value)
    {
        element.SetValue(ShrinkPriorityProperty, value);
    }
    public static int GetShrinkPriority(DependencyObject element)
    {
        return (int)element.GetValue(ShrinkPriorityProperty);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        bool isVertical = Orientation == Orientation.Vertical;

        double availableStack = isVertical ? availableSize.Height : availableSize.Width; // main axis
        double availableCross = isVertical ? availableSize.Width : availableSize.Height; // cross axis

        // Rebuilt on every measure and read back by ArrangeOverride, which has no other record of
        // desired sizes or minimums.
        _baselines = new List<ChildBaseline>(InternalChildren.Count);

        // 1) First pass: measure children with infinite main size
        double desiredStackTotal = 0;
        double maxCross = 0;

        for (int i = 0; i < InternalChildren.Count; i++)
        {
            if (InternalChildren[i] is not UIElement child) continue;

            Thickness margin = GetMargin(child);

            // The main axis is left unbounded so each child reports its natural length, while the
            // cross axis is limited to the available space; the child removes its own margins.
            Size measureSize = isVertical
                ? new Size(availableCross, double.PositiveInfinity)
                : new Size(double.PositiveInfinity, availableCross);
            child.Measure(measureSize);

            double childDesiredStackSize = isVertical ? child.DesiredSize.Height : child.DesiredSize.Width;
            double childDesiredCrossSize = isVertical ? child.DesiredSize.Width : child.DesiredSize.Height;

            double stackWithMargin = childDesiredStackSize;
            double crossWithMargin = childDesiredCrossSize;

            desiredStackTotal += stackWithMargin;
            maxCross = Math.Max(maxCross, crossWithMargin);

            // Minimum on the main axis including margins; a child with no MinHeight or MinWidth
            // can be shrunk down to just its margins.
            double minStack = GetMinStack(child, isVertical) + GetStackMargin(margin, isVertical);


            _baselines.Add(new ChildBaseline
            {
                Child = child,
                Margin = margin,
                DesiredStackWithMargin = stackWithMargin,
                // If MinWidth/MinHeight are 0, that means no min.
                MinStackWithMargin = minStack,
                Priority = GetShrinkPriority(child),
                OriginalIndex = i
            });
        }

        // 2) If no shrink needed, just return natural sizes
        if (double.IsPositiveInfinity(availableStack) || desiredStackTotal <= availableStack)
        {
            // The cross size is the widest child with margins, capped by the available cross size
            // when that is finite.
            double resultCross = double.IsPositiveInfinity(availableCross)
                ? maxCross
                : Math.Min(maxCross, availableCross);

            return isVertical
                ? new Size(resultCross, desiredStackTotal)
                : new Size(desiredStackTotal, resultCross);
        }

        // 3) Shrink required: compute target allocations respecting min sizes and priority

        var targetStackAllocations = ComputeTargetStackAllocations(_baselines, availableStack);

        // 4) Second pass: remeasure children with their allocated size
        double finalStackTotal = 0;
        double finalCrossMax = 0;

        foreach (var b in _baselines)
        {
            double target = targetStackAllocations[b.Child];

            // The target main size includes the margin, which the child removes itself
            double childStackSize = Math.Max(0, target);

            // Never measure with a main size of exactly 0.
            double measureLen = childStackSize > 0 ? childStackSize : 0.0001;

            // This re-measuring is crucial for Shrink operation to take effect on content layout
            var measureSize = isVertical
                ? new Size(availableCross, measureLen)
                : new Size(measureLen, availableCross);

            b.Child.Measure(measureSize);

            double usedStack = target; // We FULLY honor the target allocation as "used"
            double crossUsed = (isVertical ? b.Child.DesiredSize.Width : b.Child.DesiredSize.Height);

            finalStackTotal += usedStack;
            finalCrossMax = Math.Max(finalCrossMax, crossUsed);
        }

        // Allocations can still sum above the available length when minimums leave too little
        // slack, so the reported size is clipped to it.
        double clippedStackTotal = Math.Min(finalStackTotal, availableStack);
        double clippedCrossMax = double.IsPositiveInfinity(availableCross)
            ? finalCrossMax
            : Math.Min(finalCrossMax, availableCross);

        return isVertical
            ? new Size(clippedCrossMax, clippedStackTotal)
            : new Size(clippedStackTotal, clippedCrossMax);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        bool isVertical = Orientation == Orientation.Vertical;

        double availableStack = isVertical ? finalSize.Height : finalSize.Width;
        double availableCross = isVertical ? finalSize.Width : finalSize.Height;

        // Without a preceding measure there are no baselines, and no child is arranged.
        if (_baselines == null || _baselines.Count == 0)
            return finalSize;

        // Allocations are recomputed against the final length rather than reused from measure, so
        // they follow finalSize. Desired sizes still come from the unconstrained first pass.
        var targetStackAllocations = ComputeTargetStackAllocations(_baselines, availableStack);

        double offset = 0;

        // Children follow one another in their original order; each slot spans the child's
        // main-axis margins and allocated length, and fills the cross axis; the child applies its
        // own margins inside the slot.
        for (int i = 0; i < _baselines.Count; i++)
        {
            var b = _baselines[i];
            UIElement child = b.Child;

            double targetStack = targetStackAllocations[child];
            double childStackSize = Math.Max(0, targetStack);
            double crossSize = Math.Max(0, availableCross);

            if (isVertical)
            {
                var rect = new Rect(
                    0,
                    offset,
                    crossSize,
                    childStackSize);

                child.Arrange(rect);
                offset += childStackSize;
            }
            else
            {
                var rect = new Rect(
                    offset,
                    0,
                    childStackSize,
                    crossSize);

                child.Arrange(rect);
                offset += childStackSize;
            }
        }

        return finalSize;
    }

    /// <summary>
    /// Starts every child at its desired length. If the total exceeds the available length, it
    /// walks children from highest priority down and takes from each as much as its slack above the
    /// minimum allows, until the deficit is gone. Example: available 80; A prio 0 desired 50; B
    /// prio 2 desired 60 min 40; C prio 2 desired 30 min 0; deficit 60. B gives 20 and drops to 40,
    /// C gives 30 and drops to 0, and A gives the last 10 and drops to 40, for a total of 80.
    /// </summary>
    private static Dictionary<UIElement, double> ComputeTargetStackAllocations(List<ChildBaseline> baselines, double availableStack)
    {
        // Total desired size if we had infinite space
        double totalDesired = baselines.Sum(b => b.DesiredStackWithMargin);
        double deficit = Math.Max(0, totalDesired - availableStack);

        // Start all children at desired size (no shrink)
        var target = new Dictionary<UIElement, double>(baselines.Count);
        foreach (var b in baselines)
            target[b.Child] = b.DesiredStackWithMargin;

        if (deficit <= 0)
            return target;

        // Sort by:
        // 1) Higher Priority First (Shrink more)
        // 2) Then OriginalIndex (deterministic fallback)
        var sorted = baselines
            .OrderByDescending(b => b.Priority)
            .ThenBy(b => b.OriginalIndex)
            .ToList();

        foreach (var b in sorted)
        {
            if (deficit <= 0)
                break;

            double currentSize = target[b.Child];
            double minSize = b.MinStackWithMargin;  // never shrink smaller than MinStack
            // A child already at or below its minimum yields nothing; if every child runs out of
            // slack, the remaining deficit is left and the result overshoots the available length.
            double slack = Math.Max(0, currentSize - minSize);

            if (slack <= 0)
                continue;

            // Calculate how much we want to shave off this child
            double takeDesired = Math.Min(slack, deficit);
            target[b.Child] = currentSize - takeDesired;
            deficit -= takeDesired;
        }

        return target;
    }

    /// <summary>
    /// Children that are not FrameworkElements have no margin or minimum, so they count as zero
    /// here and in GetMinStack.
    /// </summary>
    private static Thickness GetMargin(UIElement element)
    {
        if (element is FrameworkElement fe)
            return fe.Margin;
        return new Thickness(0);
    }

    private static double GetMinStack(UIElement element, bool isVertical)
    {
        if (element is FrameworkElement fe)
            return isVertical ? fe.MinHeight : fe.MinWidth;
        return 0;
    }

    private static double GetStackMargin(in Thickness margin, bool isVertical)
    {
        return isVertical ? margin.Top + margin.Bottom : margin.Left + margin.Right;
    }

    private static double GetCrossMargin(in Thickness margin, bool isVertical)
    {
        return isVertical ? margin.Left + margin.Right : margin.Top + margin.Bottom;
    }

    /// <summary>
    /// Per-child snapshot from the first measure pass; lengths include the main-axis margins, and
    /// OriginalIndex orders children that share a priority.
    /// </summary>
    private struct ChildBaseline
    {
        public UIElement Child;
        public Thickness Margin;
        public double DesiredStackWithMargin;
        public double MinStackWithMargin;
        public int Priority;
        public int OriginalIndex;
    }

    private List<ChildBaseline>? _baselines;
}
