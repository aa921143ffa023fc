/*
 * Extends the rollover behaviour with a horizontal line through the point that each visible series
 * hits at the mouse's X position. Mouse moves and every completed surface render both rebuild the
 * lines from the last stored mouse point, so the lines follow data that changes while the mouse
 * stays still. Leaving the surface removes them. A shared tag object marks these lines so that
 * clearing removes only them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Utility;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Utility.Mouse;

namespace LorbeLix.Widgets.Charting;

public class CrosshairModifier : RolloverModifier
{
    private static readonly object _horizontalLineTag = new();

    /// <summary>
    /// Starts at (0,0), which renders use until the first mouse move.
    /// </summary>
    private Point _lastMousePoint;

    public override void OnModifierMouseMove(ModifierMouseArgs e)
    {
        base.OnModifierMouseMove(e);

        _lastMousePoint = e.MousePoint;

        UpdateHorizontalLines(_lastMousePoint);
    }

    public override void OnParentSurfaceRendered(SciChartRenderedMessage e)
    {
        base.OnParentSurfaceRendered(e);

        UpdateHorizontalLines(_lastMousePoint);
    }

    protected override void OnParentSurfaceMouseLeave()
    {
        base.OnParentSurfaceMouseLeave();

        ClearHorizontalLines();
    }

    private void UpdateHorizontalLines(Point mousePoint)
    {
        if (!IsEnabled)
        {
            return;
        }

        var renderableSeries = ParentSurface.RenderableSeries;
        // Hit tests expect coordinates on the modifier surface, so the mouse point is translated
        // first.
        var translatedPoint = GetPointRelativeTo(mousePoint, ModifierSurface);

        var hitTestInfos = renderableSeries
                          .Where(x => x.IsVisible)
                          .Select(x => x.HitTestProvider.VerticalSliceHitTest(translatedPoint, false))
                          .ToArray();

        ClearHorizontalLines();

        AddHorizontalLines(hitTestInfos);
    }

    private void AddHorizontalLines(HitTestInfo[] hitTests)
    {
        // Adds a line for each visible renderableSeries.

        foreach (HitTestInfo hitTestInfo in hitTests)
        {
            double y = hitTestInfo.HitTestPoint.Y;
            // A NaN or infinite Y means the slice gave no usable hit, so no line is drawn for it.
            if (!double.IsNaN(y) && !double.IsInfinity(y))
            {
                Line line = CreateHorizontalLine(y);

                // Lines take the style of the first unnamed Line on the modifier surface; when
                // there is none, no horizontal line is added.
                UIElement styleSource = ModifierSurface
                                  .Children.FirstOrDefault(static x => x is Line { Name: "" });

                if (styleSource != null)
                {
                    line.Style = ((Line)styleSource).Style;
                    ModifierSurface.Children.Add(line);
                }
            }
        }
    }

    private void ClearHorizontalLines()
    {
        // Walks backwards so RemoveAt does not shift elements that are not yet checked.
        for (var i = ParentSurface.ModifierSurface.Children.Count - 1; i >= 0; i--)
        {
            if (
                ParentSurface.ModifierSurface.Children[i] is Line line
                && line.Tag == _horizontalLineTag
            )
            {
                ParentSurface.ModifierSurface.Children.RemoveAt(i);
            }
        }
    }

    private Line CreateHorizontalLine(double y)
    {
        var line = new Line
                   {
                       StrokeThickness = 2,
                       IsHitTestVisible = false,
                       Tag = _horizontalLineTag,
                       UseLayoutRounding = true,
                       Y1 = y,
                       Y2 = y,
                       X1 = 0,
                       X2 = ModifierSurface.ActualWidth,
                   };

        return line;
    }
}
