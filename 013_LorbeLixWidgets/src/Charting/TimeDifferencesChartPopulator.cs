/*
 * Shows time-difference histograms as a heatmap, with histogram number on Y and counts per bin as
 * colour. Everything except the titles and the colour range comes from HeatmapPopulator.
 */
using System.Runtime.CompilerServices;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Common.Databinding;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using SciChart.Charting.Visuals;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

internal class TimeDifferencesChartPopulator : HeatmapPopulator
{
    public override string MainXAxisTitle => "Time differences (s)";
    public override string MainYAxisTitle => "Histogram #";
    protected override string ZAxisTitle => "counts per bin";

    /// <summary>
    /// Passes every argument through unchanged; the legend and border become visible in the base
    /// SetupCharts.
    /// </summary>
    public TimeDifferencesChartPopulator(
        SciChartSurface mainChart,
        SciChartSurface monitorChart,
        ChartSettings settings,
        HeatmapColorMap heatMapLegend,
        Border heatMapBorder,
        IMeasurement measurement
    )
        : base(mainChart, monitorChart, settings, heatMapLegend, heatMapBorder, measurement)
    {
    }

    protected override (double min, double max)? GetValueRange(object backendData)
    {
        // Accepts only a two-part tuple whose second item is an int[,] matrix. When GetMinMax
        // yields no value, the range falls back to DefaultValueRange, 0 to 1.
        if (backendData is not (long[], int[,] data))
            return null;

        return data.GetMinMax() ?? DefaultValueRange;
    }
}
