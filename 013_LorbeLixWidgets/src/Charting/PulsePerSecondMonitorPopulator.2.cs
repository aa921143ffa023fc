/*
 * Draws pulse-per-second monitor data as lines on the main chart alone. The base gets no monitor
 * surface, so only UpdateMainChart is overridden, and each call expects exactly one data item.
 */
using System.Collections.Generic;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Measurements.Base;
using static LorbeLix.Foundation.Checker;

namespace LorbeLix.Widgets.Charting;

/// <summary>
/// A chart populator for the <see cref="PulsePerSecondMonitorMeasurement"/>.
/// </summary>
internal class PulsePerSecondMonitorPopulator : YChartPopulator
{
    #region Chart properties

    public override string MainXAxisTitle => "Time";

    public override string? MainYAxisTitle => "Signal offsets";

    #endregion

    #region Construction

    public PulsePerSecondMonitorPopulator(SciChartSurface mainChart, IMeasurement measurement)
        : base(mainChart, null, measurement)
    {
    }

    #endregion

    #region Methods

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        ShouldBe(data.Count == 1);
        _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries);
    }

    #endregion
}
