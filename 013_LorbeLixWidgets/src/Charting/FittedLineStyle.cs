/*
 * Draws a halo beneath a fitted line. HaloStyle derives the halo's colour, thickness and opacity
 * from the series and its chart. FittedLineHaloDrawingProvider strokes the series' points with
 * that pen on each render pass, splitting the stroke wherever a point cannot be placed on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.RenderableSeries.DrawingProviders;
using SciChart.Data.Model;
using SciChart.Drawing.Common;

namespace LorbeLix.Widgets.Charting;

/// <summary>
/// Style of the highlight halo drawn beneath a
/// <see cref="FittedLineRenderableSeries"/> by
/// <see cref="FittedLineHaloDrawingProvider"/>.
/// </summary>
public static class HaloStyle
{
	/// <summary>Stroke thickness of the highlight line, in multiples of the series' own stroke thickness.</summary>
	public const float ThicknessFactor = 4f;

	/// <summary>Opacity of the highlight line itself, as a fraction of the series' own opacity.</summary>
	public const double Opacity = 0.9;

	/// <summary>
	/// For example, a series with stroke thickness 2 and opacity 1 gets a halo of thickness 8 at
	/// opacity 0.9.
	/// </summary>
	public static (Color Color, float Thickness, double Opacity) Of(IRenderableSeries series) =>
		(BackgroundColorOf(series), ThicknessFactor * series.StrokeThickness, Opacity * series.Opacity);

	/// <summary>
	/// The background colour of the chart the series belongs to: that of its
	/// grid lines panel if set, else that of the surface, else white.
	/// </summary>
	private static Color BackgroundColorOf(IRenderableSeries series)
	{
		var surface = (series as BaseRenderableSeries)?.GetParentSurface();

		// Only a solid brush with non-zero alpha counts here; a fully transparent one falls
		// through to the surface's background.
		if (surface?.GridLinesPanel is Control { Background: SolidColorBrush { Color.A: > 0 } gridLinesBrush })
		{
			return gridLinesBrush.Color;
		}

		// A gradient surface background gives its first stop's colour. Any other brush, or a
		// series without a parent surface, gives white.
		return surface is Control { Background: SolidColorBrush { Color.A: > 0 } backgroundBrush }
			? backgroundBrush.Color
			: surface is Control { Background: GradientBrush { GradientStops.Count: > 0 } gradient }
				? gradient.GradientStops[0].Color
				: Colors.White;
	}
}

/// <summary>
/// Draws the highlight halo of a series as lines through its finite
/// coordinates, breaking a line at each non-finite coordinate.
/// </summary>
internal sealed class FittedLineHaloDrawingProvider(IRenderableSeries series)
	: BaseDrawingProvider<IRenderableSeries>(series)
{
	/// <summary>
	/// Points of the unbroken stretch being collected. The list is reused across draws and cleared
	/// before and after each stretch is drawn.
	/// </summary>
	private readonly List<Point> _run = [];

	public override void OnDraw(IRenderContext2D renderContext, IRenderPassData renderPassData)
	{
		var points = renderPassData.PointSeries;

		if (points is null || points.Count < 2)
		{
			return;
		}

		var (color, thickness, opacity) = HaloStyle.Of(RenderableSeries);
		using var pen = renderContext.CreatePen(
			color,
			RenderableSeries.AntiAliasing,
			thickness,
			opacity,
			null,
			PenLineCap.Round
		);

		_run.Clear();

		for (var i = 0; i < points.Count; i++)
		{
			var x = renderPassData.XCoordinateCalculator.GetCoordinate(points.XValues[i]);
			var y = renderPassData.YCoordinateCalculator.GetCoordinate(points.YValues[i]);

			// An infinite or NaN coordinate ends the current stretch, so the halo is never drawn
			// through that point.
			if (!double.IsFinite(x) || !double.IsFinite(y))
			{
				DrawRun(renderContext, pen);
				continue;
			}

			// On a vertical chart the X coordinate is the screen's vertical one, so the pair is
			// swapped.
			_run.Add(renderPassData.IsVerticalChart ? new(y, x) : new(x, y));
		}

		DrawRun(renderContext, pen);
	}

	private void DrawRun(IRenderContext2D renderContext, IPen2D pen)
	{
		if (_run.Count >= 2)
		{
			renderContext.DrawLines(pen, _run);
		}

		_run.Clear();
	}
}
