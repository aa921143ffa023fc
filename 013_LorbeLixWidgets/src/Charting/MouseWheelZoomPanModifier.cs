/*
 * Before each wheel action, the held key decides auto-ranging. Shift keeps Y auto-ranged and Ctrl
 * keeps X auto-ranged. Otherwise both axes stop auto-ranging, so the zoomed view is kept.
 */
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Utility.Mouse;

namespace LorbeLix.Widgets.Charting;

public class MouseWheelZoomPanModifier: MouseWheelZoomModifier
{
    protected override void OverrideKeyboardAction(MouseModifier btn)
    {
        ParentSurface.YAxis.AutoRange = btn == MouseModifier.Shift ? AutoRange.Always : AutoRange.Never;
        ParentSurface.XAxis.AutoRange = btn == MouseModifier.Ctrl ? AutoRange.Always : AutoRange.Never;
        base.OverrideKeyboardAction(btn);
    }
}
