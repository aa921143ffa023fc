/*
 * Plots the number of events written over time by a file-writer measurement, drawing the single
 * data item's ready series on the main chart.
 */
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Collections.Generic;
using LorbeLix.Measurements;

namespace LorbeLix.Widgets.Charting
{
    internal class FileWriterChartPopulator : YChartPopulator
    {
        public override string MainXAxisTitle => "Time (s)";
        public override string MainYAxisTitle => "Events written";

        public FileWriterChartPopulator(SciChartSurface mainChart, FileWriterMeasurement measurement)
            : base(mainChart, null, measurement)
        {
        }

        public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
        {
            // Exactly one data item is expected. Its DataSeries is drawn with ColorIndices.
            Checker.ShouldBe(data.Count == 1);
            _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries, 32, ColorIndices);
        }
    }
}
