/*
 * Keeps a single child's reported width from shrinking at every small change in content. It grows
 * the width at once, ignores small decreases, and gives up width only after the content shrinks
 * well below the width it has kept.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorbeLix.UiToolkit.Controls;

public class WidthStabilizer : Decorator
{
    public static readonly DependencyProperty ShrinkThresholdProperty =
        DependencyProperty.Register(
            nameof(ShrinkThreshold),
            typeof(double),
            typeof(WidthStabilizer),
            new FrameworkPropertyMetadata(
                24.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ShrinkMarginProperty =
        DependencyProperty.Register(
            nameof(ShrinkMargin),
            typeof(double),
            typeof(WidthStabilizer),
            new FrameworkPropertyMetadata(
                8.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// The widest width currently kept for the child; reset to 0 whenever a different child is
    /// assigned.
    /// </summary>
    private double _reservedWidth;

    public double ShrinkThreshold
    {
        get => (double)GetValue(ShrinkThresholdProperty);
        set => SetValue(ShrinkThresholdProperty, value);
    }

    public double ShrinkMargin
    {
        get => (double)GetValue(ShrinkMarginProperty);
        set => SetValue(ShrinkMarginProperty, value);
    }

    public override UIElement? Child
    {
        get => base.Child;
        set
        {
            // Assigning the same child again keeps the reserve, so only a truly new child starts
            // measuring from zero.
            if (!ReferenceEquals(base.Child, value))
            {
                _reservedWidth = 0;
            }

            base.Child = value;
        }
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null)
        {
            return new Size(0, 0);
        }

        Child.Measure(constraint);
        var desired = Child.DesiredSize;
        var widens = desired.Width > _reservedWidth;
        var shrinksBeyondThreshold =
            desired.Width < _reservedWidth - ShrinkThreshold;

        // Example with threshold 24 and margin 8 and a reserve of 200: a desired width of 190
        // keeps 200, while a desired width of 150, which is below 176, shrinks the reserve to 158.
        // Math.Min stops a margin larger than the threshold from ever raising the reserve.
        if (widens)
        {
            _reservedWidth = desired.Width;
        }
        else if (shrinksBeyondThreshold)
        {
            _reservedWidth = Math.Min(
                _reservedWidth,
                desired.Width + ShrinkMargin);
        }

        // The kept width is clamped to the available width, while the height always follows the
        // child.
        return new Size(Math.Min(_reservedWidth, constraint.Width), desired.Height);
    }
}
