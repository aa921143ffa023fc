/*
 * Puts data series on a SciChart surface as lines coloured from a 20-entry palette, with
 * GetDarkColor giving each palette colour the darker partner at the same position. Both Assign
 * overloads suspend chart updates and build or reuse the renderable series. They then pass ordered
 * (data, role, colour index) tuples to Update, which expects chart.RenderableSeries to already
 * hold one series per tuple in the same order. PrepareCharting is called separately to start the
 * rendering engine once the UI is idle.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using SciChart.Charting;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Drawing.VisualXcceleratorRasterizer;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using System.Windows;
using System.Windows.Media;

namespace LorbeLix.Widgets.Charting;

public static class ChartUtilities
{
	public enum SeriesRole
	{
		Normal,
		Fitted
	}

/// <summary>
/// Id and Role together identify a line across calls so its renderable series can be reused; a set
/// ColorIndex overrides the computed palette index.
/// </summary>
public record ChartDataSeries(IDataSeries Data, SeriesRole Role, Guid Id, int? ColorIndex = null);

	private static readonly Color _singleLineColor =
		Color.FromRgb(198, 230, 255);

	private static readonly IReadOnlyList<Color> _lightColors =
	[
		_singleLineColor, Color.FromRgb(126, 203, 247), Color.FromRgb(249, 164, 6), Color.FromRgb(0, 184, 134),
		Color.FromRgb(251, 242, 106), Color.FromRgb(0, 147, 230), Color.FromRgb(241, 109, 183),
		Color.FromRgb(245, 108, 0), Color.FromRgb(18, 255, 61), Color.FromRgb(255, 55, 28), Color.FromRgb(255, 32, 143),
		Color.FromRgb(0, 255, 255), Color.FromRgb(10, 164, 39), Color.FromRgb(108, 123, 249), Color.FromRgb(190, 190, 190),
		Color.FromRgb(170, 68, 153), Color.FromRgb(170, 170, 0), Color.FromRgb(150, 150, 150),
		Color.FromRgb(255, 146, 102), Color.FromRgb(235, 206, 43)
	];

	/// <summary>
	/// Must keep the same length and order as _lightColors, since GetDarkColor pairs the two lists
	/// by position.
	/// </summary>
	private static readonly IReadOnlyList<Color> _darkColors =
	[
		Color.FromRgb(0, 36, 56), Color.FromRgb(0, 95, 148), Color.FromRgb(175, 78, 0), Color.FromRgb(0, 121, 89),
		Color.FromRgb(204, 141, 0), Color.FromRgb(50, 169, 236), Color.FromRgb(202, 69, 142), Color.FromRgb(210, 195, 4),
		Color.FromRgb(8, 148, 32), Color.FromRgb(185, 30, 12), Color.FromRgb(175, 10, 95), Color.FromRgb(0, 150, 150),
		Color.FromRgb(5, 105, 22), Color.FromRgb(62, 70, 180), Color.FromRgb(70, 70, 70), Color.FromRgb(112, 40, 100),
		Color.FromRgb(115, 115, 0), Color.FromRgb(120, 120, 120), Color.FromRgb(175, 85, 45), Color.FromRgb(160, 140, 15)
	];

	/// <summary>
	/// Wraps past the 20 colours, so index 23 gives entry 3, (0, 184, 134); a negative index leaves
	/// a negative remainder and the list indexer throws.
	/// </summary>
	public static Color GetColor(int index)
	{
		return _lightColors[index % _lightColors.Count];
	}

	/// <summary>
	/// Linear search by value, where a colour outside the light palette comes back unchanged; (0,
	/// 184, 134) at position 3 maps to (0, 121, 89).
	/// </summary>
	public static Color GetDarkColor(Color color)
	{
		for (int x = 0; x < _lightColors.Count; x++)
			if (_lightColors[x] == color)
				return _darkColors[x];
		return color;
	}

	public static Brush GetBrush(int index)
	{
		return new SolidColorBrush(GetColor(index));
	}

	private static int GetDisplayOrder(SeriesRole role)
	{
		switch (role)
		{
			case SeriesRole.Normal:
				return 0;
			case SeriesRole.Fitted:
				return 1;
			default:
				throw new ArgumentOutOfRangeException(nameof(role), role, null);
		}
	}

	/// <summary>
	/// Keeps the existing renderable series only when their count matches, otherwise replaces them
	/// all with fresh T instances; every line here is Normal.
	/// </summary>
	public static void Assign<T>(this SciChartSurface chart, IList<IDataSeries> dataSeries,
		int pointMarkerThreshold = 32, IReadOnlyList<int?>? colorIndices = null)
		where T : IRenderableSeries, new()
	{
		using var _ = chart.SuspendUpdates();
		
		if (dataSeries == null || dataSeries.Count == 0)
		{
			chart.RenderableSeries = new ObservableCollection<IRenderableSeries>();
			return;
		}
		
		if (chart.RenderableSeries is null || chart.RenderableSeries.Count != dataSeries.Count)
		{
			chart.RenderableSeries = new ObservableCollection<IRenderableSeries>(
				dataSeries.Select(_ => (IRenderableSeries)new T()));
		}
		
		var entries = dataSeries
			.Select((data, i) =>
			{
				// A non-negative entry in colorIndices wins, while a missing, null or negative one
				// falls back to LineColors by position and total count.
				int colorIndex = colorIndices != null && i < colorIndices.Count && colorIndices[i] is int c and >= 0
					? c
					: LineColors.GetColorIndex(i, dataSeries.Count);
				return (data, SeriesRole.Normal, i: colorIndex);
			})
			.ToList();
			

		Update(chart, entries, pointMarkerThreshold);
	}

	public static void Assign(this SciChartSurface chart, IReadOnlyList<ChartDataSeries> dataSeries,
		int pointMarkerThreshold = 32)
	{
		using var _ = chart.SuspendUpdates();

		if (dataSeries == null || dataSeries.Count == 0)
		{
			chart.RenderableSeries = new ObservableCollection<IRenderableSeries>();
			return;
		}

		if (dataSeries
			    .Select(series => (series.Id, series.Role))
			    .Distinct()
			    .Count()
		    != dataSeries.Count)
			Checker.ShouldNotBeHere("Several chart data series with the same id and role");
		
		// Only Normal lines are counted, yet the index passed with it below is the position in the
		// full list, fitted entries included.
		int lineCount = dataSeries.Count(series =>  series.Role == SeriesRole.Normal);

		// OrderBy is stable, so Normal entries keep their relative order and all Fitted entries
		// move after them, later in the collection than the data they fit.
		var entries = dataSeries
			.Select((series, index) => (
				Series: series,
				ColorIndex: series.ColorIndex ?? LineColors.GetColorIndex(index, lineCount)))
			.OrderBy(entry => GetDisplayOrder(entry.Series.Role))
			.ToList();

		var currentSeries = chart.RenderableSeries ?? new ObservableCollection<IRenderableSeries>();

		// TryAdd keeps the first existing line per key, and Remove below hands each one out at
		// most once; old lines that match no entry are dropped.
		var reusableSeries = new Dictionary<(Guid, SeriesRole), IdentifiedLineRenderableSeries>();
		foreach (var existing in currentSeries.OfType<IdentifiedLineRenderableSeries>())
			reusableSeries.TryAdd((existing.Id, RoleOf(existing)), existing);

		var renderableSeries = entries
			.Select(entry => reusableSeries.Remove((entry.Series.Id, entry.Series.Role), out var series)
				? series
				: CreateIdentifiedLine(entry.Series))
			.ToList<IRenderableSeries>();

		// The collection is replaced only when instances or their order changed.
		if (!renderableSeries.SequenceEqual(currentSeries))
			chart.RenderableSeries = new ObservableCollection<IRenderableSeries>(renderableSeries);

		Update(chart,
			entries.Select(entry =>
				(entry.Series.Data, entry.Series.Role, entry.ColorIndex)).ToList(),
			pointMarkerThreshold);
	}

	private static SeriesRole RoleOf(IdentifiedLineRenderableSeries series)
	{
		return series is FittedLineRenderableSeries
			? SeriesRole.Fitted
			: SeriesRole.Normal;
	}

	private static IdentifiedLineRenderableSeries CreateIdentifiedLine(ChartDataSeries entry)
	{
		return entry.Role switch
		{
			SeriesRole.Fitted => new FittedLineRenderableSeries { Id = entry.Id },
			_ => new IdentifiedLineRenderableSeries { Id = entry.Id }
		};
	}

	private static void Update(SciChartSurface chart,
		IReadOnlyList<(IDataSeries series, SeriesRole role, int colorIndex)> series,
		int pointMarkerThreshold)
	{
		// The largest point count over Normal series, or 0 when there are none, sets markers for
		// all lines at once: with threshold 32, a longest line of 20 points marks every Normal
		// line and 40 marks none.
		int dataPointCount = series
			.Where(entry => entry.role == SeriesRole.Normal)
			.Select(entry => entry.series?.Count ?? 0)
			.DefaultIfEmpty()
			.Max();

		for (int i = 0; i < series.Count; i++)
		{
			chart.RenderableSeries[i].DataSeries = series[i].series;
			chart.RenderableSeries[i].Stroke = GetColor(series[i].colorIndex);
			
			// A null data series also counts as having few points, and Fitted lines never get
			// markers.
			bool usePointMarkers = series[i].role == SeriesRole.Normal
			  && (series[i].series is null || dataPointCount < pointMarkerThreshold);

			// Only FastLineRenderableSeries instances take markers, which reuse the stroke set
			// just above.
			if (chart.RenderableSeries[i] is FastLineRenderableSeries line)
				line.PointMarker = !usePointMarkers
					? null
					: new EllipsePointMarker
					{
						Width = 6,
						Height = 6,
						Fill = line.Stroke,
						Stroke = line.Stroke
					};
		}
	}

	/// <summary>
	/// As an async void method its failures reach only this catch block, where they are logged at
	/// trace level and otherwise ignored.
	/// </summary>
	public static async void PrepareCharting()
	{
		try
		{
			// Waits until the dispatcher reaches idle priority, and ConfigureAwait(false) lets the
			// engine start continue off the UI thread.
			await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task.ConfigureAwait(false);
			VisualXcceleratorEngine.UseAutoShutdown = false;
			if (VisualXcceleratorEngine.IsRunning == false)
				await VisualXcceleratorEngine.RestartEngineAsync()
					.ConfigureAwait(false);
		}
		catch (Exception e)
		{
			Context.Logger.LogTrace(
				"Preparing VisualXcceleratorEngine failed due to {ExceptionType}: {ExceptionMessage}",
				e.GetType(),
				e.Message
			);
		}
	}
}
