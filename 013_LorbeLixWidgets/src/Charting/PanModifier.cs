/*
 * Pans the chart and, while a drag is under way, turns auto-ranging off on both axes so the panned
 * view is not reset.
 */
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Utility.Mouse;

namespace LorbeLix.Widgets.Charting;

public class PanModifier: ZoomPanModifier
{
    // The button that started the pan; dragging with it switches AutoRange off on both axes.
    private MouseButtons _pressedButton;

    public override void OnModifierMouseDown(ModifierMouseArgs e)
    {
        _pressedButton = e.MouseButtons;
        base.OnModifierMouseDown(e);
    }

    public override void OnModifierMouseMove(ModifierMouseArgs e)
    {
        // Only a drag started with a button matching ExecuteOn switches auto-ranging off; a drag
        // with any other button leaves it unchanged.
        if(IsEnabled && IsDragging && MatchesExecuteOn(_pressedButton, ExecuteOn))
        {
            ParentSurface.YAxis.AutoRange = AutoRange.Never;
            ParentSurface.XAxis.AutoRange = AutoRange.Never;
        }
        base.OnModifierMouseMove(e);
    }
}
