/*
 * Before base handling, Shift sets Y AutoRange to Always and Ctrl sets X to Always. Otherwise each
 * axis is set to Never, so a plain wheel turns off both.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Utility.Mouse;

namespace LorbeLix.Widgets.Charting;

public class MouseWheelZoomPanModifier : MouseWheelZoomModifier
{
    protected override void OverrideKeyboardAction(MouseModifier btn)
    {
        ParentSurface.YAxis.AutoRange = btn == MouseModifier.Shift ? AutoRange.Always : AutoRange.Never;
        ParentSurface.XAxis.AutoRange = btn == MouseModifier.Ctrl ? AutoRange.Always : AutoRange.Never;
        base.OverrideKeyboardAction(btn);
    }
}
