/*
 * Abstract base for populators that draw one uniform heatmap on the main chart with a color
 * legend, and a counter line plot on the monitor chart. SetupCharts adds the heatmap series, shows
 * the legend and its border, and builds a palette from the chart settings. It also rebuilds the
 * palette whenever HeatmapPalette changes, and Dispose ends that subscription. Each main update
 * rescales the palette to the lowest and highest count in the heatmap matrix and copies those
 * bounds to the legend.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using DynamicData.Kernel;
using ReactiveUI;
using SciChart.Charting.Common.Databinding;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using static LorbeLix.Widgets.Charting.HeatmapPalette.PaletteBuilder;
using LorbeLix.Measurements.Base;
using static LorbeLix.Foundation.Checker;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

internal abstract class HeatmapPopulator : YChartPopulator
{
    #region Fields

    private readonly ChartSettings _settings;
    private readonly HeatmapColorMap _heatMapLegend;
    private readonly Border _heatMapBorder;
    /// <summary>
    /// Holds the settings subscription made in SetupCharts. It is disposed before the base in
    /// Dispose.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();
    /// <summary>
    /// Null until SetupCharts builds it. UpdateMainChart stops early while it is still null.
    /// </summary>
    private HeatmapColorPalette? _palette;

    #endregion

    #region Construction

    protected HeatmapPopulator(SciChartSurface mainChart, SciChartSurface? monitorChart, ChartSettings settings,
        HeatmapColorMap heatMapLegend, Border heatMapBorder, IMeasurement measurement)
        : base(mainChart, monitorChart, measurement)
    {
        _settings = settings;
        _heatMapLegend = heatMapLegend;
        _heatMapBorder = heatMapBorder;
    }

    #endregion

    #region Methods

    public override void SetupCharts()
    {
        base.SetupCharts();

        var heatMapSeries = new FastUniformHeatmapRenderableSeries
        {
            AutoPeakDetection = false,
        };

        // UpdateMainChart later casts RenderableSeries[0] to this heatmap type when it sets the
        // color map.
        _mainChart.RenderableSeries.Add(heatMapSeries);

        _heatMapLegend.Visibility = System.Windows.Visibility.Visible;
        _heatMapBorder.Visibility = System.Windows.Visibility.Visible;

        BuildHeatMapPalette();
        // The subscription stays alive until Dispose and rebuilds the palette and legend brush
        // whenever the HeatmapPalette setting changes.
        _settings
            .WhenAnyValue(cfg => cfg.HeatmapPalette)
            .Subscribe(_ => BuildHeatMapPalette())
            .DisposeWith(_cleanup);
    }

    public override void Dispose()
    {
        _cleanup.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Generates gradient stops for the current setting and turns the same stops into a linear
    /// gradient brush for the legend, so the legend matches the heatmap colors. Minimum and Maximum
    /// are set on the new palette only by UpdateMainChart.
    /// </summary>
    private void BuildHeatMapPalette()
    {
        _palette = new HeatmapColorPalette
        {
            GradientStops = new ObservableCollection<GradientStop>(GenerateHeatmap(_settings.HeatmapPalette))
        };
        var brush = new GradientStopsToLinearGradientBrushConverter()
            .Convert(_palette.GradientStops, typeof(Brush), null, null);
        _heatMapLegend.ColorMap = brush as Brush;
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        ShouldBe(data.Count == 1); // 作用：校验主图数据数量
        _mainChart.Assign<FastUniformHeatmapRenderableSeries>(data[0].DataSeries); // 作用：将热力图数据系列绑定到主图
        int[,] heatMap;
        // Backend data arrives as a two-item or a three-item tuple, and the int matrix is the last
        // item in both. Any other shape ends the update after the series has already been
        // assigned.
        if (data[0].BackendData is ValueTuple<long[], int[,]> tuple)
        {
            heatMap = tuple.Item2;
        }
        else if (data[0].BackendData is ValueTuple<long[], long[], int[,]> tuple2)
        {
            heatMap = tuple2.Item3;
        }
        else
        {
            ShouldNotBeHere();
            return;
        }

        if (_palette == null)
        {
            ShouldNotBeHere();
            return;
        }

        // Scans every cell. For example, counts 0, 3 and 7 give a color range from 0 to 7. An
        // empty matrix would leave int.MaxValue and int.MinValue as the bounds.
        int minValue = int.MaxValue, maxValue = int.MinValue;

        foreach (int value in heatMap)
        {
            minValue = Math.Min(minValue, value);
            maxValue = Math.Max(maxValue, value);
        }

        // The rescaled palette is then set on the heatmap at index 0, and its bounds are mirrored
        // on the legend.
        _palette.Minimum = minValue;
        _palette.Maximum = maxValue;

        ((FastUniformHeatmapRenderableSeries)_mainChart.RenderableSeries[0]).ColorMap = _palette;
        _heatMapLegend.Maximum = _palette.Maximum;
        _heatMapLegend.Minimum = _palette.Minimum;
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData));
    }

    #endregion
}
