/*
 * Plots a count-between-markers result as one line per series against bin number, with counter
 * data on a separate monitor chart.
 */
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Collections.Generic;

namespace LorbeLix.Widgets.Charting
{
    internal class CountBetweenMarkersChartPopulator : YChartPopulator
    {
        public override string MainXAxisTitle => "Bin number";
        public override string MainYAxisTitle => "Counts per bin";

        public CountBetweenMarkersChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, IMeasurement measurement)
            : base(mainChart, monitorChart, measurement)
        {
        }

        public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
        {
            // Exactly one data item is expected. Its ready-made DataSeries is drawn with the
            // populator's ColorIndices.
            Checker.ShouldBe(data.Count == 1);
            _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries, 32, ColorIndices);
        }

        public override void UpdateMonitorChart(object monitorData)
        {
            // The monitor chart is drawn without explicit colour indices.
            _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData), 32, null);
        }
    }
}
