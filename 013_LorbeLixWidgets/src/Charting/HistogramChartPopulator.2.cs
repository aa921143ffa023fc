/*
 * Draws a histogram measurement as lines. The main chart gets the data series of every incoming
 * MeasurementData, and the monitor chart gets the counter series that the base class builds from
 * the monitor payload.
 */
using System.Linq;
using System.Collections.Generic;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

/// <summary>
/// A chart populator for the <see cref="HistogramMeasurement"/>.
/// </summary>
internal class HistogramChartPopulator : YChartPopulator
{
    #region Chart properties

    public override string MainXAxisTitle => "Time (s)";

    public override string? MainYAxisTitle => "Counts per bin";

    #endregion

    #region Construction

    public HistogramChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart,
        HistogramMeasurement measurement)
        : base(mainChart, monitorChart, measurement)
    {
    }

    #endregion

    #region Methods

    /// <summary>
    /// Unlike the single-set populators, this accepts any number of data items. Their series are
    /// flattened in input order, so zero items give an empty array.
    /// </summary>
    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        var dataSeries = data.SelectMany(d => d.DataSeries).ToArray();
        _mainChart.Assign<FastLineRenderableSeries>(dataSeries);
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData));
    }

    #endregion
}
