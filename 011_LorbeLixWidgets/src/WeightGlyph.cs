/*
 * Draws a fixed-size weight indicator. MeasureOverride always asks for 46 by 14, and OnRender
 * draws the line, the ticks and the dot at hard-coded coordinates rather than from the arranged
 * size. All three dependency properties are registered with AffectsRender, so setting Weight or
 * either brush causes a fresh OnRender. A null LineBrush skips the line and the ticks; a null
 * DotBrush or a NaN Weight skips the dot.
 */
using System.Windows;
using System.Windows.Media;

namespace LorbeLix.Widgets;

/// <summary>
/// Renders a horizontal line with two vertical ticks and a dot.
/// The dot moves away from the center by the weight times the tick distance (±13):
/// a positive weight moves it to the right, a negative weight to the left, and ±1 places it on a tick.
/// For display the weight is clamped to -1.5 to 1.5.
/// The layout is: [tick at x=10] --- (center) --- [tick at x=36]
/// The center is at x=23, and the ticks are at x=10 and x=36.
/// </summary>
public class WeightGlyph : FrameworkElement
{
    private const double _glyphWidth = 46;
    private const double _glyphHeight = 14;
    private const double _halfSpan = 13;  // x offset from center to the ticks
    /// <summary>
    /// At this limit the dot center sits at 23 ± 19.5, and with the 3.5 radius its edges reach
    /// exactly x=0 and x=46.
    /// </summary>
    private const double _maxOffset = 1.5;  // Maximum displayed weight magnitude (0.5x beyond the ticks)
    private const double _dotRadius = 3.5;

    /// <summary>The weight value to visualize. It is displayed clamped to -1.5..1.5; NaN hides the dot.</summary>
    public static readonly DependencyProperty WeightProperty = DependencyProperty.Register(
        nameof(Weight),
        typeof(double),
        typeof(WeightGlyph),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Weight
    {
        get => (double)GetValue(WeightProperty);
        set => SetValue(WeightProperty, value);
    }

    /// <summary>The brush used for drawing the line and the ticks.</summary>
    public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(
        nameof(LineBrush),
        typeof(Brush),
        typeof(WeightGlyph),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    /// <summary>The brush used for filling the dot.</summary>
    public static readonly DependencyProperty DotBrushProperty = DependencyProperty.Register(
        nameof(DotBrush),
        typeof(Brush),
        typeof(WeightGlyph),
        new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush DotBrush
    {
        get => (Brush)GetValue(DotBrushProperty);
        set => SetValue(DotBrushProperty, value);
    }

    /// <inheritdoc/>
    protected override Size MeasureOverride(Size availableSize)
    {
        // The size is the same whatever is offered, which matches the absolute coordinates used in
        // OnRender.
        return new Size(_glyphWidth, _glyphHeight);
    }

    /// <inheritdoc/>
    protected override void OnRender(DrawingContext drawingContext)
    {
        // These are half of the 46 width and half of the 14 height, fixed rather than taken from
        // ActualWidth or ActualHeight.
        var pinX = 23.0;
        var pinY = 7.0;

        // Draw the horizontal line and the two ticks at ±13
        if (LineBrush is not null)
        {
            // A new pen is built from the current LineBrush on every render.
            var pen = new Pen(LineBrush, 1.5)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };

            // Horizontal center line with rounded ends
            var horizontalHalfLength = 19.5;
            // This runs from x=3.5 to x=42.5, that is center ± 1.5 × 13, so the line ends exactly
            // where a fully clamped dot lands.
            drawingContext.DrawLine(pen, new Point(pinX - horizontalHalfLength, pinY), new Point(pinX + horizontalHalfLength, pinY));

            // Vertical left tick (at x = 23 - 13 = 10)
            drawingContext.DrawLine(pen, new Point(pinX - _halfSpan, pinY - 4), new Point(pinX - _halfSpan, pinY + 4));

            // Vertical right tick (at x = 23 + 13 = 36)
            drawingContext.DrawLine(pen, new Point(pinX + _halfSpan, pinY - 4), new Point(pinX + _halfSpan, pinY + 4));
        }

        // Draw the dot at the center, shifted by weight offset
        if (DotBrush is not null && !double.IsNaN(Weight))
        {
            // Clamp the weight to display range and compute horizontal offset
            var displayWeight = Math.Clamp(Weight, -_maxOffset, _maxOffset);
            // For example, a Weight of 2.0 clamps to 1.5, giving an offset of 19.5 and x=42.5,
            // while -0.5 gives -6.5 and x=16.5.
            var dotOffset = displayWeight * _halfSpan;

            // The pen is null, so the dot is filled and has no outline.
            drawingContext.DrawEllipse(
                DotBrush,
                null,
                new Point(pinX + dotOffset, pinY),
                _dotRadius,
                _dotRadius);
        }
    }
}
