/*
 * Draws a frequency counter measurement on one surface only, since the base gets null for the
 * monitor chart. The X axis is always time, and the base class picks the Y axis title from the
 * measurement's DisplayMode through the title map below.
 */
using static LorbeLix.Foundation.Checker;
using System.Collections.Generic;
using System.Windows;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting
{
    /// <summary>
    /// A chart populator for the <see cref="FrequencyCounterMeasurement"/>.
    /// </summary>
    internal class FrequencyCounterChartPopulator : YyChartPopulator<FrequencyCounterDisplayMode>
    {
        #region Chart properties

        public override string MainXAxisTitle => "Time (s)";
        /// <summary>
        /// The base class reads this property name from the measurement and uses its value as the
        /// key into MainYAxisTitles.
        /// </summary>
        protected override string MainYAxisPropertyName => nameof(FrequencyCounterMeasurement.DisplayMode);

        public override Dictionary<FrequencyCounterDisplayMode, string> MainYAxisTitles { get; } = new()
        {
            [FrequencyCounterDisplayMode.Frequency] = "Frequency (Hz)",
            [FrequencyCounterDisplayMode.Cycles] = "Cycles per sampling interval",
            [FrequencyCounterDisplayMode.Phase] = "Phase"
        };

        #endregion

        #region Construction

        public FrequencyCounterChartPopulator(SciChartSurface mainChart, FrequencyCounterMeasurement measurement)
            : base(mainChart, null, measurement)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Each update must carry exactly one MeasurementData. Every entry of its DataSeries is
        /// drawn as a fast line series on the main chart.
        /// </summary>
        public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
        {
            Checker.ShouldBe(data.Count == 1);
            _mainChart.Assign<FastLineRenderableSeries>(data[0].DataSeries);
        }

        #endregion
    }
}
