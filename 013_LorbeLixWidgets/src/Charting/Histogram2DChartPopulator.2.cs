/*
 * Heatmap populator for a two-dimensional histogram. It supplies only the X and Y axis titles,
 * which are time differences against two separate stop channels, and leaves palette, legend and
 * drawing to HeatmapPopulator.
 */
using SciChart.Charting.Visuals;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

internal class Histogram2DChartPopulator : HeatmapPopulator
{
    #region Chart properties

    public override string MainXAxisTitle => "Time differences - Stop channel X (s)";

    public override string? MainYAxisTitle => "Time differences - Stop channel Y (s)";

    #endregion

    #region Construction

    public Histogram2DChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, ChartSettings settings,
        HeatmapColorMap heatMapLegend, System.Windows.Controls.Border heatMapBorder, IMeasurement measurement)
        : base(mainChart, monitorChart, settings, heatMapLegend, heatMapBorder, measurement)
    {
    }

    #endregion
}
