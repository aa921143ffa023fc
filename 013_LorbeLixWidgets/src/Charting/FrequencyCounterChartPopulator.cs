/*
 * Plots a frequency counter's single ready series over time. The y-axis title follows the
 * configuration's DisplayMode, with one title for each of the three modes.
 */
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Collections.Generic;
using LorbeLix.Measurements;

namespace LorbeLix.Widgets.Charting
{
    internal class FrequencyCounterChartPopulator : YyChartPopulator<FrequencyCounterDisplayMode>
    {
        public override string MainXAxisTitle => "Time (s)";
        /// <summary>
        /// Each FrequencyCounterDisplayMode value needs an entry here, because the title is looked
        /// up by the DisplayMode setting.
        /// </summary>
        public override Dictionary<FrequencyCounterDisplayMode, string> MainYAxisTitles { get; } = new Dictionary<FrequencyCounterDisplayMode, string>()
        {
            [FrequencyCounterDisplayMode.Frequency] = "Frequency (Hz)",
            [FrequencyCounterDisplayMode.CyclesPerSamplingInterval] = "Cycles per sampling interval",
            [FrequencyCounterDisplayMode.Phase] = "Phase"
        };
        protected override string MainYAxisPropertyName => nameof(FrequencyCounterMeasurement.FrequencyCounterConfiguration.DisplayMode);

        public FrequencyCounterChartPopulator(SciChartSurface mainChart, FrequencyCounterMeasurement measurement)
            : base(mainChart, null, measurement)
        {
        }

        public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
        {
            // Exactly one data item is expected, and its DataSeries is drawn with ColorIndices.
            Checker.ShouldBe(data.Count == 1);
            _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries, 32, ColorIndices);
        }
    }
}
