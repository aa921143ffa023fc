/*
 * Draws average count rates as one column per channel on a category x-axis labelled with channel
 * descriptions. Each column takes its own colour from ChannelPaletteProvider.
 */
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using SciChart.Charting;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Collections.Generic;
using LorbeLix.Measurements;

namespace LorbeLix.Widgets.Charting
{
    internal class CountrateChartPopulator : YChartPopulator
    {
        private readonly CountrateMeasurement _countrateMeasurement;

        public override string MainXAxisTitle => "Time (s)";
        public override string MainYAxisTitle => "Average count rate (counts/s)";

        public CountrateChartPopulator(SciChartSurface mainChart, CountrateMeasurement measurement)
            : base(mainChart, null, measurement)
        {
            _countrateMeasurement = measurement;
        }

        public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
        {
            Checker.ShouldBe(data.Count == 1);
            var dataSeries = data[0].DataSeries;

            // There is a challenge to show the this chart when there are no counts
            if (dataSeries.Count == 0)
            {
                return;
            }

            // The axis is replaced only once. Later updates keep the category axis and its
            // ChannelLabelProvider.
            if (_mainChart.XAxis is not CategoryNumericAxis)
            {
                _mainChart.XAxis = new CategoryNumericAxis()
                {
                    AxisAlignment = SciChart.Charting.Visuals.Axes.AxisAlignment.Bottom,
                    DrawMajorBands = false,
                    LabelProvider = new ChannelLabelProvider(_countrateMeasurement)
                };
            }

            // No colour indices are passed here. Per-column colours come from the palette provider
            // set on the first series below.
            _mainChart.Assign<FastColumnRenderableSeries>(dataSeries, 32, null); // We need to use different kind of palette provider later.

            // Columns are drawn up from zero.
            _mainChart.RenderableSeries[0].ZeroLineY = 0; // This helps to draw https://www.scichart.com/questions/wpf/wpf-bar-chart-rendering-offset
            _mainChart.RenderableSeries[0].PaletteProvider = new ChannelPaletteProvider(ColorIndices);

            // Fix the sliding y axis issue.
            _mainChart.YAxis.AutoRange = SciChart.Charting.Visuals.Axes.AutoRange.Once;

            // Unless the zoom state is UserZooming, the y range is refitted to the data.
            if (_mainChart.ZoomState != ZoomStates.UserZooming)
            {
                _mainChart.ZoomExtentsY();
            }
        }
    }
}
