/*
 * Makes the reset-zoom gesture run the shared ZoomToExtentCommand against the parent surface.
 */
using SciChart.Charting.ChartModifiers;
using Charts;

namespace LorbeLix.Widgets.Charting;

public class ResetZoomModifier : ZoomExtentsModifier
{
    protected override void PerformZoom()
    {
        ChartCommands.ZoomToExtentCommand.Execute(null, ParentSurface as System.Windows.Controls.Control);
    }
}
