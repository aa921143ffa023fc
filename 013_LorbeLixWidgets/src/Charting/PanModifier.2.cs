/*
 * Stores the mouse button pressed at mouse down. While a drag with a button matching ExecuteOn is
 * in progress, both axes' AutoRange is set to Never, so auto-ranging no longer adjusts the panned
 * range.
 */
using System.Windows;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Utility.Mouse;

namespace LorbeLix.Widgets.Charting;

public class PanModifier : ZoomPanModifier
{
    private MouseButtons _pressedButton;

    public override void OnModifierMouseDown(ModifierMouseArgs e)
    {
        _pressedButton = e.MouseButtons;
        base.OnModifierMouseDown(e);
    }

    public override void OnModifierMouseMove(ModifierMouseArgs e)
    {
        if (IsEnabled && IsDragging && MatchesExecuteOn(_pressedButton, ExecuteOn))
        {
            ParentSurface.YAxis.AutoRange = AutoRange.Never;
            ParentSurface.XAxis.AutoRange = AutoRange.Never;
        }
        base.OnModifierMouseMove(e);
    }
}
