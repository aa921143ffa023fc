/*
 * Shared base for heatmap charts. SetupCharts adds one uniform heatmap series, shows the colour
 * legend and its border, and builds a palette that is rebuilt whenever the HeatmapPalette setting
 * changes. Each main update assigns the new data, asks the subclass for a min and max, and
 * stretches the palette and legend over that range. Subclasses supply only the titles and
 * GetValueRange. The monitor chart shows a counter trace as lines.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ReactiveUI;
using SciChart.Charting.Common.Databinding;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

/// <summary>
/// Abstract base class for populating heatmap-type measurement charts.
/// Handles the heatmap rendering, color palette, legend, and monitor chart with counter display.
/// Derived classes only need to specify axis titles and how to compute min/max values.
/// </summary>
internal abstract class HeatmapPopulator : YChartPopulator
{
    /// <summary>
    /// Fallback range for subclasses when the data yields no min or max.
    /// </summary>
    protected static readonly (double min, double max) DefaultValueRange = (0, 1);

    /// <summary>
    /// Gets the Z-axis title for the legend.
    /// </summary>
    protected abstract string ZAxisTitle { get; }

    /// <summary>
    /// Extracts (min, max) for the color palette from backend measurement data.
    /// Returns null if data is invalid (caller chart will retain current legend range).
    /// </summary>
    protected abstract (double min, double max)? GetValueRange(object backendData);

    private readonly ChartSettings _settings;
    private readonly HeatmapColorMap _heatMapLegend;
    private readonly Border _heatMapBorder;
    private readonly CompositeDisposable _cleanup = new();
    /// <summary>
    /// Null until SetupCharts runs. Each rebuild replaces it with a new palette, so its range holds
    /// only after the next UpdateMainChart.
    /// </summary>
    private HeatmapColorPalette? _palette;
    /// <summary>
    /// Starts null, so the first title is always applied.
    /// </summary>
    private string? _currentZAxisTitle;

    protected HeatmapPopulator(
        SciChartSurface mainChart,
        SciChartSurface monitorChart,
        ChartSettings settings,
        HeatmapColorMap heatMapLegend,
        Border heatMapBorder,
        IMeasurement measurement
    )
        : base(mainChart, monitorChart, measurement)
    {
        _settings = settings;
        _heatMapLegend = heatMapLegend;
        _heatMapBorder = heatMapBorder;
    }

    public override void SetupCharts()
    {
        base.SetupCharts();

        var heatmapSeries = new FastUniformHeatmapRenderableSeries
        {
            AutoPeakDetection = false,
        };

        _mainChart.RenderableSeries.Add(heatmapSeries);

        _heatMapLegend.Visibility = Visibility.Visible;
        _heatMapBorder.Visibility = Visibility.Visible;

        BuildHeatMapPalette();

        // Held in _cleanup so Dispose stops palette rebuilds.
        _settings
            .WhenAnyValue(cfg => cfg.HeatmapPalette)
            .Subscribe(_ =>
                BuildHeatMapPalette())
            .DisposeWith(_cleanup);
    }

    public override void Dispose()
    {
        _cleanup.Dispose();

        base.Dispose();
    }

    private void BuildHeatMapPalette()
    {
        // A rebuild refreshes only the legend brush. The heatmap series gets the new palette and
        // its range at the next UpdateMainChart.
        _palette = new HeatmapColorPalette
        {
            GradientStops = new ObservableCollection<GradientStop>(HeatmapPalette.PaletteBuilder.GenerateHeatmap(_settings.HeatmapPalette)),
        };
        var brush = new GradientStopsToLinearGradientBrushConverter().Convert(
            _palette.GradientStops,
            typeof(Brush),
            null,
            null!
        );
        _heatMapLegend.ColorMap = brush as Brush;
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        Checker.ShouldBe(data.Count == 1);

        ChartUtilities.Assign<FastUniformHeatmapRenderableSeries>(
            _mainChart,
            data[0].DataSeries
        );

        var valueRange = GetValueRange(data[0].BackendData);
        // A null range leaves the palette, legend range and title unchanged.
        if (valueRange is not var (min, max))
        {
            Checker.ShouldNotBeHere();
            return;
        }

        if (_palette == null)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        _palette.Minimum = min;
        _palette.Maximum = max;
        ((FastUniformHeatmapRenderableSeries)_mainChart.RenderableSeries[0]).ColorMap = _palette;
        _heatMapLegend.Maximum = _palette.Maximum;
        _heatMapLegend.Minimum = _palette.Minimum;
        SetZAxisTitle(ZAxisTitle);
    }

    private void SetZAxisTitle(string title)
    {
        if (title == _currentZAxisTitle)
            return;

        _currentZAxisTitle = title;

        // Based on the application's default NumericAxis style, so only the title changes;
        // FindResource throws if that style is missing.
        var axisStyle = new Style(typeof(NumericAxis), (Style)Application.Current.FindResource(typeof(NumericAxis)));
        axisStyle.Setters.Add(new Setter(AxisCore.AxisTitleProperty, title));
        _heatMapLegend.AxisStyle = axisStyle;
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        ChartUtilities.Assign<FastLineRenderableSeries>(
            _monitorChart,
            GetCounterDataSeries(monitorData)
        );
    }
}
