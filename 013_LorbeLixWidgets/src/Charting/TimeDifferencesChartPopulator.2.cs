/*
 * Heatmap populator for time differences. It labels the X axis with time differences and the Y
 * axis with the histogram number, and leaves palette, legend, data and monitor handling to
 * HeatmapPopulator.
 */
using SciChart.Charting.Visuals;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

internal class TimeDifferencesChartPopulator : HeatmapPopulator
{
    #region Chart properties

    public override string MainXAxisTitle => "Time differences (s)";

    public override string MainYAxisTitle => "Histogram #";

    #endregion

    #region Construction

    public TimeDifferencesChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart,
        ChartSettings settings, HeatmapColorMap heatMapLegend, System.Windows.Controls.Border heatMapBorder,
        IMeasurement measurement)
        : base(mainChart, monitorChart, settings, heatMapLegend, heatMapBorder, measurement)
    {
    }

    #endregion
}
