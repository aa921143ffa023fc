/*
 * Draws a correlation's lines and fitted curves on the main chart and counter series on the
 * monitor chart. The y-axis title switches between raw counts per bin and normalized g(2), keyed
 * by the configuration's Normalized value.
 */
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Collections.Generic;
using LorbeLix.Measurements;
using ElriVik.TimeTagger;

namespace LorbeLix.Widgets.Charting
{
    internal class CorrelationChartPopulator : YyChartPopulator<bool>
    {
        public override string MainXAxisTitle => "Time differences (s)";
        /// <summary>
        /// The key is the Normalized setting that MainYAxisPropertyName names, so both of its
        /// values must have a title.
        /// </summary>
        public override Dictionary<bool, string> MainYAxisTitles { get; } = new Dictionary<bool, string>()
            {
                [false] = "Counts per bin",
                [true] = "Normalized correlation g(2)".Replace("g(2)", "\u200A𝒈⁽²⁾")
            };
        protected override string MainYAxisPropertyName => nameof(CorrelationMeasurement.CorrelationConfiguration.Normalized);

        private readonly CorrelationMeasurement.CorrelationConfiguration _configuration;

        public CorrelationChartPopulator(SciChartSurface mainChart, SciChartSurface monitorChart, CorrelationMeasurement measurement)
            : base(mainChart, monitorChart, measurement)
        {
            _configuration = measurement.Configuration;
        }

        public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
        {
            // The series comes from the base class's GetLinesAndFittedCurves over every data item,
            // so fits are drawn beside the measured lines.
            _mainChart.Assign(GetLinesAndFittedCurves(data), 32);
        }

        public override void UpdateMonitorChart(object monitorData)
        {
            // Monitor series get no colour indices.
            _monitorChart.Assign<FastLineRenderableSeries>(GetCounterDataSeries(monitorData), 32, null);
        }
    }
}
