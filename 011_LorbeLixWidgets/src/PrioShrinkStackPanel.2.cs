/*
 * Stacks children like a StackPanel, but when they do not fit along the stacking axis it shrinks
 * them in ShrinkPriority order, highest first, each no lower than its MinWidth or MinHeight plus
 * margin. MeasureOverride first measures every child with unlimited stack length and saves one
 * baseline per child in _baselines. When space is short, it measures each child again at its
 * allotted length. ArrangeOverride reuses those baselines against the final size, so it relies on
 * a measure pass having filled them. ComputeTargetStackAllocations does the sharing for both
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.Widgets
{
    public class PrioShrinkStackPanel : StackPanel
    {
        /// <summary>
        /// Set on children; higher values shrink first, the default is 0, and children with equal
        /// values shrink in child order.
        /// </summary>
        public static readonly DependencyProperty ShrinkPriorityProperty = DependencyProperty.RegisterAttached("ShrinkPriority", typeof(int), typeof(PrioShrinkStackPanel), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static void SetShrinkPriority(DependencyObject element, int value) => element.SetValue(ShrinkPriorityProperty, value);
        public static int GetShrinkPriority(DependencyObject element) => (int)element.GetValue(ShrinkPriorityProperty);

        /// <summary>
        /// Rebuilt on every measure and read by arrange; it stays null until the first measure.
        /// </summary>
        private List<ChildBaseline>? _baselines;

        private struct ChildBaseline
        {
            public UIElement Child;
            public Thickness Margin;
            public double DesiredStackWithMargin;
            public double MinStackWithMargin;
            public int Priority;
            public int OriginalIndex;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var isVertical = Orientation == Orientation.Vertical;
            var availableStack = isVertical ? availableSize.Height : availableSize.Width;
            var availableCross = isVertical ? availableSize.Width : availableSize.Height;

            _baselines = new List<ChildBaseline>(InternalChildren.Count);

            double totalDesiredStackWithMargins = 0;
            double maxDesiredCross = 0;

            for (int i = 0; i < InternalChildren.Count; i++)
            {
                var child = InternalChildren[i];
                // Null children are skipped, so baselines can be fewer than the children, and
                // OriginalIndex keeps each child's position.
                if (child == null) 
                    continue;

                var margin = GetMargin(child);
                // Unlimited length along the stack, so DesiredSize reports the child's natural
                // length.
                var childConstraint = isVertical
                    ? new Size(availableCross, double.PositiveInfinity)
                    : new Size(double.PositiveInfinity, availableCross);

                child.Measure(childConstraint);

                var desiredStack = isVertical ? child.DesiredSize.Height : child.DesiredSize.Width;
                var desiredCross = isVertical ? child.DesiredSize.Width : child.DesiredSize.Height;

                // A FrameworkElement's DesiredSize in WPF already includes its Margin.
                var desiredStackWithMargin = desiredStack;
                var desiredCrossWithMargin = desiredCross;

                totalDesiredStackWithMargins += desiredStackWithMargin;
                maxDesiredCross = Math.Max(maxDesiredCross, desiredCrossWithMargin);

                // figured out minimum needed in orientation. if the child did not respect it, Min{Width,Height} property is 
                // used. the min is not the same as measure x,y becaus it would not be applied to an acutall measure call.
                var minStack = GetMinStack(child, isVertical) + GetStackMargin(margin, isVertical);

                _baselines.Add(new ChildBaseline
                {
                    Child = child,
                    Margin = margin,
                    DesiredStackWithMargin = desiredStackWithMargin,
                    MinStackWithMargin = minStack,
                    Priority = GetShrinkPriority(child),
                    OriginalIndex = i
                });
            }

            // Everything fits, so the panel asks for the natural total and the widest child,
            // clamped to the cross space when that space is finite.
            if (double.IsPositiveInfinity(availableStack) || totalDesiredStackWithMargins <= availableStack)
            {
                var finalCross = double.IsPositiveInfinity(availableCross) ? maxDesiredCross : Math.Min(maxDesiredCross, availableCross);

                return isVertical
                    ? new Size(finalCross, totalDesiredStackWithMargins)
                    : new Size(totalDesiredStackWithMargins, finalCross);
            }

            var targetAllocations = ComputeTargetStackAllocations(_baselines, availableStack);

            double finalMeasuredStack = 0;
            double finalMeasuredCross = 0;

            foreach (var baseline in _baselines)
            {
                var targetStackWithMargin = targetAllocations[baseline.Child];
                var stackAllotment = Math.Max(0, targetStackWithMargin);

                // A child shrunk to nothing is measured with a tiny positive length instead of
                // zero.
                var childConstraintStack = stackAllotment > 0 ? stackAllotment : 0.0001;

                var childConstraint = isVertical ? new Size(availableCross, childConstraintStack) : new Size(childConstraintStack, availableCross);

                baseline.Child.Measure(childConstraint);

                // The panel totals the allotted lengths, not the child's new DesiredSize.
                double measuredStack = targetStackWithMargin;
                double measuredCross = isVertical ? baseline.Child.DesiredSize.Width : baseline.Child.DesiredSize.Height;

                finalMeasuredStack += measuredStack;
                finalMeasuredCross = Math.Max(finalMeasuredCross, measuredCross);
            }

            // Clamped because allotments still add up to more than the space when minimums block
            // further shrinking.
            var panelStack = Math.Min(finalMeasuredStack, availableStack);
            var panelCross = double.IsPositiveInfinity(availableCross) ? finalMeasuredCross : Math.Min(finalMeasuredCross, availableCross);

            return isVertical ? new Size(panelCross, panelStack) : new Size(panelStack, panelCross);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var isVertical = Orientation == Orientation.Vertical;
            var finalStack = isVertical ? finalSize.Height : finalSize.Width;
            var finalCross = isVertical ? finalSize.Width : finalSize.Height;

            if (_baselines == null || _baselines.Count == 0)
                return finalSize;

            // Recomputed against finalSize, which can differ from the size offered during measure.
            var targetAllocations = ComputeTargetStackAllocations(_baselines, finalStack);

            double offset = 0;

            // Children are placed end to end from offset 0, and each one gets the full cross size.
            for (int i = 0; i < _baselines.Count; i++)
            {
                var baseline = _baselines[i];
                UIElement child = baseline.Child;
                var targetStackWithMargin = targetAllocations[child];

                var finalStackForChild = Math.Max(0, targetStackWithMargin);
                var finalCrossForChild = Math.Max(0, finalCross);

                if (isVertical)
                {
                    var rect = new Rect(0, offset, finalCrossForChild, finalStackForChild);
                    child.Arrange(rect);

                    offset += finalStackForChild;
                }
                else
                {
                    var rect = new Rect(offset, 0, finalStackForChild, finalCrossForChild);
                    child.Arrange(rect);

                    offset += finalStackForChild;
                }
            }

            return finalSize;
        }

        private static Dictionary<UIElement, double> ComputeTargetStackAllocations(List<ChildBaseline> baselines, double availableStack)
        {
            // Example: desired 100, 80 and 60 total 240 against 200, so the excess is 40. With
            // priorities 1, 2, 0 and minimums 50, 70, 0, the second child drops 80 to 70, then the
            // first drops 100 to 70, giving 70, 70, 60.
            var totalDesired = baselines.Sum(b => b.DesiredStackWithMargin);
            var excess = Math.Max(0, totalDesired - availableStack);

            var allocations = new Dictionary<UIElement, double>(baselines.Count);
            foreach (var baseline in baselines)
            {
                allocations[baseline.Child] = baseline.DesiredStackWithMargin;
            }

            if (excess <= 0)
                return allocations;

            // Ties keep child order.
            var orderedByPriority = baselines.OrderByDescending(b => b.Priority).ThenBy(b => b.OriginalIndex).ToList();

            foreach (var baseline in orderedByPriority)
            {
                if (excess <= 0)
                    break;

                var current = allocations[baseline.Child];
                var minAllowed = baseline.MinStackWithMargin;

                // Children already at or below their minimum give nothing.
                var shrinkRemaining = Math.Max(0, current - minAllowed);

                if (shrinkRemaining <= 0)
                    continue;

                var toShrink = Math.Min(shrinkRemaining, excess);

                allocations[baseline.Child] = current - toShrink;
                excess -= toShrink;
            }

            // If every child reaches its minimum first, the leftover excess stays, and the
            // allotments add up to more than the space.
            return allocations;
        }

        private static Thickness GetMargin(UIElement element)
        {
            if (element is not FrameworkElement fe)
                return new Thickness(0);
            
            return fe.Margin;
        }

        /// <summary>
        /// MinWidth and MinHeight default to 0, and elements that are not FrameworkElements also
        /// get 0.
        /// </summary>
        private static double GetMinStack(UIElement element, bool isVertical)
        {
            if (element is FrameworkElement fe)
                return isVertical ? fe.MinHeight : fe.MinWidth;

            return 0;
        }

        /// <summary>
        /// Added to the minimum because MinWidth and MinHeight do not include the margin.
        /// </summary>
        private static double GetStackMargin(in Thickness margin, bool isVertical)
            => isVertical ? margin.Top + margin.Bottom : margin.Left + margin.Right;

        private static double GetCrossMargin(in Thickness margin, bool isVertical)
            => isVertical ? margin.Left + margin.Right : margin.Top + margin.Bottom;
    }
}
