/*
 * Scales the X axis by dragging. When the base scaling throws InvalidOperationException, the
 * axis's maximum range is returned instead, so the exception does not leave the drag handler.
 */
using System.Windows;
using System;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;

namespace LorbeLix.Widgets.Charting;

public class PatchedXAxisDragModifier: XAxisDragModifier
{
    protected override IRange? CalculateScaledRange(Point currentPoint, Point lastPoint, bool isSecondHalf, IAxis axis)
    {
        try
        {
            return base.CalculateScaledRange(currentPoint, lastPoint, isSecondHalf, axis);
        }
        catch(InvalidOperationException)
        {
            return axis.GetMaximumRange();
        }
    }
}
