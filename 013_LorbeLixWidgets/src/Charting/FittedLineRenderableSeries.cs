/*
 * A dashed fitted-line series whose halo provider is placed ahead of the inherited drawing
 * providers.
 */
using SciChart.Charting.Visuals.RenderableSeries.DrawingProviders;
using SciChart.Data.Model;
using SciChart.Drawing.Common;

namespace LorbeLix.Widgets.Charting;

/// <summary>
/// A line renderable series which renders a dashed line on top of a thicker
/// highlight line in the chart's background colour, so the line stays
/// visible where it crosses other data.
/// </summary>
public class FittedLineRenderableSeries : IdentifiedLineRenderableSeries
{
	public FittedLineRenderableSeries()
	{
		StrokeDashArray = [6.0, 4.0];
		// The halo provider is prepended so it draws first, and the 6-on, 4-off dashed line lands
		// on top of it.
		DrawingProviders = new[] { new FittedLineHaloDrawingProvider(this) }.Concat(DrawingProviders).ToList();
	}
}
