/*
 * If the base range calculation throws InvalidOperationException, the axis's maximum range is
 * returned. The drag step then rescales to that range instead of the exception propagating.
 */
using System;
using System.Windows;
using Microsoft.Extensions.Logging;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace LorbeLix.Widgets.Charting;

public class PatchedXAxisDragModifier : XAxisDragModifier
{
    protected override IRange CalculateScaledRange(Point currentPoint, Point lastPoint, bool isSecondHalf, IAxis axis)
    {
        try
        {
            return base.CalculateScaledRange(currentPoint, lastPoint, isSecondHalf, axis);
        }
        catch (InvalidOperationException)
        {
            return axis.GetMaximumRange();
        }
    }
}
