/*
 * Draws a horizontal line across the chart at each eligible series' value under the mouse, on top
 * of the normal rollover behaviour. The last mouse point is stored so the lines are rebuilt after
 * every surface render as well as on each mouse move. Leaving the surface or changing the enabled
 * state removes them. Each update first removes every line this class added, recognised by a
 * shared tag object, so lines never pile up. Fitted curves are kept out of both the lines and the
 * rollover.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using Line = System.Windows.Shapes.Line;

namespace LorbeLix.Widgets.Charting
{
    public class CrosshairModifier : RolloverModifier
    {
        /// <summary>
        /// Set as the Tag of every line this class creates, so the reference check in
        /// ClearHorizontalLines removes only those lines and leaves other surface children alone.
        /// </summary>
        private static readonly object _horizontalLineTag = new object();
        /// <summary>
        /// Stays at (0,0) until the first mouse move, so a render before any move hit-tests at that
        /// point.
        /// </summary>
        private Point _lastMousePoint;

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            base.OnModifierMouseMove(e);
            _lastMousePoint = e.MousePoint;
            UpdateHorizontalLines(_lastMousePoint);
        }

        public override void OnParentSurfaceRendered(SciChart.Charting.Utility.SciChartRenderedMessage e)
        {
            base.OnParentSurfaceRendered(e);
            // A render can change axis ranges or data, so the lines are recomputed at the stored
            // point to stay on the curves.
            UpdateHorizontalLines(_lastMousePoint);
        }

        protected override void OnParentSurfaceMouseLeave()
        {
            base.OnParentSurfaceMouseLeave();
            ClearHorizontalLines();
        }

        protected override void OnIsEnabledChanged()
        {
            // There is no parent surface to clear lines from before the modifier is attached, so
            // both steps are skipped.
            if (!IsAttached)
                return;
            
            base.OnIsEnabledChanged();
            ClearHorizontalLines();
        }

        private void UpdateHorizontalLines(Point mousePoint)
        {
            if (!IsEnabled) return;

            // Clearing first leaves at most one line per series for the current mouse position.
            ClearHorizontalLines();

            var point = GetPointRelativeTo(mousePoint, ModifierSurface);
            // A vertical slice hit test takes the series value at the mouse's x position whatever
            // its y, giving one result per visible, non-fitted series.
            var hitTests = ParentSurface.RenderableSeries.Where(ShowsHorizontalLine).Select(x => x.HitTestProvider.VerticalSliceHitTest(point, false)).ToArray();
            AddHorizontalLines(hitTests);
        }

        internal static bool ShowsHorizontalLine(IRenderableSeries series)
        {
            return series.IsVisible && series is not FittedLineRenderableSeries;
        }

        protected override bool IsSeriesValid(IRenderableSeries series)
        {
            // Keeps fitted curves out of the rollover markers as well.
            return base.IsSeriesValid(series) && series is not FittedLineRenderableSeries;
        }

        private void AddHorizontalLines(IEnumerable<HitTestInfo> hitTests)
        {
            foreach (var hitTest in hitTests)
            {
                var yPos = hitTest.HitTestPoint.Y;

                // A NaN or infinite y cannot be placed on the surface, so that hit gets no line.
                if (!double.IsNaN(yPos) && !double.IsInfinity(yPos))
                {
                    var horizontalLine = CreateHorizontalLine(yPos);
                    // The new line takes its style from an existing Line found on the modifier
                    // surface, and it is not added when no such line exists.
                    var model = ModifierSurface.Children.FirstOrDefault(x => x is Line l && l.Name == "");
                    if (model is not null)
                    {
                        horizontalLine.Style = ((Line)model).Style;
                        ModifierSurface.Children.Add(horizontalLine);
                    }
                }
            }
        }

        private void ClearHorizontalLines()
        {
            // Walking backwards keeps RemoveAt from shifting the indices of children that have not
            // been checked yet.
            for (int i = ParentSurface.ModifierSurface.Children.Count - 1; i >= 0; i--)
            {
                if (ParentSurface.ModifierSurface.Children[i] is Line l && l.Tag == _horizontalLineTag)
                {
                    ParentSurface.ModifierSurface.Children.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Spans the full current width of the modifier surface. Hit testing is off so the line
        /// never catches the mouse events this modifier depends on.
        /// </summary>
        private Line CreateHorizontalLine(double y) => new()
        {
            StrokeThickness = 2,
            IsHitTestVisible = false,
            Tag = _horizontalLineTag,
            UseLayoutRounding = true,
            Y1 = y, Y2 = y,
            X1 = 0, X2 = ModifierSurface.ActualWidth
        };
    }
}
