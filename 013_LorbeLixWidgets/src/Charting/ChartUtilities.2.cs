/*
 * Supplies chart colors from two fixed 20-entry palettes, binds a list of data series to a
 * SciChart surface, and warms up the VisualXccelerator engine. Assign builds one renderable series
 * of type T per data series only when the counts differ, then attaches the data and switches point
 * markers on line series by data size. PrepareCharting works on its own, apart from the other
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using SciChart.Charting;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Drawing.VisualXcceleratorRasterizer;
using LorbeLix.Foundation;

namespace LorbeLix.Widgets.Charting;

public static class ChartUtilities
{
    /// <summary>
    /// Stroke used when Assign gets exactly one data series; it also sits at index 7 of the light
    /// palette.
    /// </summary>
    private static readonly Color _singleLineColor = Color.FromRgb(198, 230, 255);

    private static readonly IReadOnlyList<Color> _lightColors =
    [
        Color.FromRgb(126, 203, 247),
        Color.FromRgb(249, 164, 6),
        Color.FromRgb(0, 184, 134),
        Color.FromRgb(251, 242, 106),
        Color.FromRgb(0, 147, 230),
        Color.FromRgb(241, 109, 183),
        Color.FromRgb(245, 108, 0),
        _singleLineColor,
        Color.FromRgb(18, 255, 61),
        Color.FromRgb(255, 55, 28),
        Color.FromRgb(255, 32, 143),
        Color.FromRgb(0, 255, 255),
        Color.FromRgb(10, 164, 39),
        Color.FromRgb(108, 123, 249),
        Color.FromRgb(190, 190, 190),
        Color.FromRgb(170, 68, 153),
        Color.FromRgb(170, 170, 0),
        Color.FromRgb(150, 150, 150),
        Color.FromRgb(255, 146, 102),
        Color.FromRgb(235, 206, 43),
    ];

    private static readonly IReadOnlyList<Color> _darkColors =
    [
        Color.FromRgb(0, 95, 148),
        Color.FromRgb(175, 78, 0),
        Color.FromRgb(0, 121, 89),
        Color.FromRgb(204, 141, 0),
        Color.FromRgb(50, 169, 236),
        Color.FromRgb(202, 69, 142),
        Color.FromRgb(210, 195, 4),
        Color.FromRgb(0, 36, 56),
        Color.FromRgb(8, 148, 32),
        Color.FromRgb(185, 30, 12),
        Color.FromRgb(175, 10, 95),
        Color.FromRgb(0, 150, 150),
        Color.FromRgb(5, 105, 22),
        Color.FromRgb(62, 70, 180),
        Color.FromRgb(70, 70, 70),
        Color.FromRgb(112, 40, 100),
        Color.FromRgb(115, 115, 0),
        Color.FromRgb(120, 120, 120),
        Color.FromRgb(175, 85, 45),
        Color.FromRgb(160, 140, 15),
    ];

    /// <summary>
    /// Wraps the index around the palette, so index 23 gives entry 3; the index must be zero or
    /// more, since C#'s % keeps the sign of a negative operand.
    /// </summary>
    public static Color GetColor(int index) => _lightColors[index % _lightColors.Count];

    public static Color GetDarkColor(int index) => _darkColors[index % _darkColors.Count];

    public static Brush GetBrush(int index) => new SolidColorBrush(GetColor(index));

    public static void Assign<T>(
        SciChartSurface chart,
        IList<IDataSeries> dataSeries,
        int pointMarkerThreshold = 32
    )
        where T : IRenderableSeries, new()
    {
        // Keeps rendering suspended until the method returns, so replacing series and data redraws
        // the surface once.
        using var unused = chart.SuspendUpdates();

        List<IRenderableSeries> series = [];

        if (dataSeries == null || dataSeries.Count == 0)
        {
            chart.RenderableSeries = [.. series];
            return;
        }

        // Series are rebuilt only when the counts differ; with equal counts the existing series
        // keep their type and strokes, and only their data is swapped below.
        if (chart.RenderableSeries == null || chart.RenderableSeries.Count != dataSeries.Count)
        {
            for (var i = 0; i < dataSeries.Count; i++)
            {
                // A lone series gets the single-line color; with three series the strokes are
                // GetColor(0), GetColor(1) and GetColor(2).
                Color color = dataSeries.Count == 1 ? _singleLineColor : GetColor(i);

                series.Add(new T { Stroke = color });
            }

            chart.RenderableSeries = [.. series];
        }

        // Largest point count across all series, with a null series counting as zero; it decides
        // markers for every line series at once.
        var maxCount = dataSeries.Select(series => series?.Count ?? 0).Max();
        for (var i = 0; i < dataSeries.Count; ++i)
        {
            chart.RenderableSeries[i].DataSeries = dataSeries[i];

            if (chart.RenderableSeries[i] is FastLineRenderableSeries renderableSeries)
            {
                // Markers show when the largest series is below the threshold or this series is
                // null. With the default of 32, a largest count of 20 gives 6-pixel ellipses in
                // the stroke color, and 32 or more removes them.
                renderableSeries.PointMarker = dataSeries[i] == null || maxCount < pointMarkerThreshold
                                                   ? new EllipsePointMarker
                                                   {
                                                       Width  = 6,
                                                       Height = 6,
                                                       Fill   = renderableSeries.Stroke,
                                                       Stroke = renderableSeries.Stroke,
                                                   }
                                                   : null;
            }
        }
    }

    public static async void PrepareCharting()
    {
        // Prepares SciChart's engine to render charts, which is performed on the dispatcher thread. This
        // takes time, which would delay the settings of the next measurement, if performed immediately.
        try
        {
            // Awaiting an empty delegate at ApplicationIdle priority delays engine startup until
            // the dispatcher has no pending work; ConfigureAwait(false) lets the rest run off the
            // UI thread.
            await Application
                .Current
                .Dispatcher
                .InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle)
                .Task
                .ConfigureAwait(false);

            VisualXcceleratorEngine.UseAutoShutdown = false;

            if (!VisualXcceleratorEngine.IsRunning)
            {
                await VisualXcceleratorEngine
                    .RestartEngineAsync((VxRenderSettings)null)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // As an async void method it can't pass exceptions to a caller, so any failure,
            // including a null Application.Current, is only logged at trace level.
            Context.Logger.LogTrace(
                "Preparing VisualXcceleratorEngine failed due to {ExceptionType}: {ExceptionMessage}",
                exception.GetType(),
                exception.Message
            );
        }
    }
}
