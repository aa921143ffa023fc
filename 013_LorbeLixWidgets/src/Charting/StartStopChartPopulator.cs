/*
 * Fills the start-stop chart by drawing every data series of every measurement item together with
 * its fitted curves, and shows counter or frequency history on the monitor chart. Both axis titles
 * are fixed strings that the base SetupCharts applies.
 */
using System.Collections.Generic;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using Charts.ChartPopulators;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

internal class StartStopChartPopulator : YChartPopulator
{
    public StartStopChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, StartStopMeasurement measurement)
        : base(mainChart, monitorChart, measurement) { }

    public override string MainXAxisTitle => "Time differences (s)";

    public override string MainYAxisTitle => "Counts per bin";

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
    {
        _mainChart.Assign(GetLinesAndFittedCurves(data));
    }

    public override void UpdateMonitorChart(object monitorData)
    {
        var updatedMonitorSeries = GetCounterDataSeries(monitorData);
        _monitorChart.Assign<FastLineRenderableSeries>(updatedMonitorSeries);
    }
}
