/*
 * Draws a histogram with logarithmic bins. All incoming data series go to the main chart as lines
 * and the monitor chart shows the counter series. The Y axis title follows the measurement's
 * Normalization value through the title map below.
 */
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

internal class HistogramLogBinsChartPopulator : YyChartPopulator<HistogramNormalization>
{
    #region Chart properties

    public override string MainXAxisTitle => "Time differences (s)";

    protected override string MainYAxisPropertyName => nameof(HistogramLogBinsMeasurement.Normalization);

    /// <summary>
    /// Only these two normalization values have titles. In the correlation label, plain g(2) is
    /// replaced by a hair space followed by an italic math g and superscript (2) characters.
    /// </summary>
    public override Dictionary<HistogramNormalization, string> MainYAxisTitles { get; } = new()
    {
        [HistogramNormalization.CountsPerBinWidth] = "Counts/bin",
        [HistogramNormalization.NormalizedSecondOrderCorrelation] = "Normalized correlation g(2)".Replace("g(2)", "\u200A𝒈⁽²⁾"),
    };

    #endregion

    #region Construction

    public HistogramLogBinsChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart,
        HistogramLogBinsMeasurement measurement)
        : base(mainChart, monitorChart, measurement)
    {
    }

    #endregion

    #region Methods

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        // Series from all data items are flattened in order, so several traces can share the main
        // chart.
        var dataSeries = data.SelectMany(d => d.DataSeries).ToArray();
        _mainChart.Assign<FastLineRenderableSeries>(dataSeries);
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData));
    }

    #endregion
}
