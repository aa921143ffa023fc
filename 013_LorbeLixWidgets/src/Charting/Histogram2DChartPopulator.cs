/*
 * Shows a two-channel time-difference histogram as a heatmap, with the colour range taken from the
 * matrix's own min and max.
 */
using System.Runtime.CompilerServices;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using LorbeLix.Foundation;
using LorbeLix.Measurements;

namespace LorbeLix.Widgets.Charting;

internal class Histogram2DChartPopulator : HeatmapPopulator
{
    private readonly Measurements.Histogram2DMeasurement.Histogram2DConfiguration _configuration;

    public override string MainXAxisTitle => "Time differences - Stop channel X (s)";
    public override string MainYAxisTitle => "Time differences - Stop channel Y (s)";
    protected override string ZAxisTitle => _configuration.Normalized ? string.Empty : "counts per bin";

    public Histogram2DChartPopulator(
        SciChartSurface mainChart,
        SciChartSurface monitorChart,
        ChartSettings settings,
        HeatmapColorMap heatMapLegend,
        System.Windows.Controls.Border heatMapBorder,
        Measurements.Base.IMeasurement measurement
    )
        : base(mainChart, monitorChart, settings, heatMapLegend, heatMapBorder, measurement)
    {
        _configuration = (Measurements.Histogram2DMeasurement.Histogram2DConfiguration)measurement.Configuration;
    }

    protected override (double min, double max)? GetValueRange(object backendData)
    {
        // Only a four-part tuple that carries a double[,] matrix is read; anything else returns
        // null and keeps the previous legend range.
        if (backendData is not (long[], long[], double[,] data, bool _))
            return null;

        return data.GetMinMax() ?? DefaultValueRange;
    }
}
