/*
 * Turns a counter measurement's backend matrix into one x-y line per channel over time, on a main
 * chart only. Each update reads the Normalized setting to pick either count rates as doubles or
 * raw counts as ints. That same setting keys the y-axis title, so the plotted values and the title
 * stay consistent.
 */
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Collections.Generic;
using IChartSeries = SciChart.Charting.Model.DataSeries.IDataSeries;
using LorbeLix.Measurements;
using ElriVik.TimeTagger;
using SciChart.Charting.Model.DataSeries;

namespace LorbeLix.Widgets.Charting
{
    internal class CounterChartPopulator : YyChartPopulator<bool>
    {
        /// <summary>
        /// Scales the raw index values into the seconds of the x-axis title: an index of
        /// 500000000000 becomes 0.5.
        /// </summary>
        private const double _timeStampMultiplier = 1e-12;
        private readonly CounterMeasurement _counterMeasurement;

        public override string MainXAxisTitle => "Time (s)";
        public override Dictionary<bool, string> MainYAxisTitles { get; } = new Dictionary<bool, string>()
            {
                [false] = "Counts per bin",
                [true] = "Count rate (counts/s)"
            };
        protected override string MainYAxisPropertyName => nameof(CounterMeasurement.CounterConfiguration.Normalized);

        public CounterChartPopulator(SciChartSurface mainChart, CounterMeasurement measurement)
            : base(mainChart, null, measurement)
        {
            _counterMeasurement = measurement;
        }

        public override void UpdateMainChart(IReadOnlyList<MeasurementData> data)
        {
            Checker.ShouldBe(data.Count == 1);
            CounterData backendData = data[0].BackendData as CounterData;

            // If the single data item is not CounterData, this is reported and the chart keeps
            // what it already shows.
            if (backendData == null)
            {
                Checker.ShouldNotBeHere();
                return;
            }

            List<IChartSeries> dataSeries;
            // Every row shares this one converted timestamp array as its x values.
            double[] timeStamps = Array.ConvertAll(backendData.getIndex(), x => x * _timeStampMultiplier);
            if (_counterMeasurement.Configuration.Normalized)
            {
                double[,] counts = backendData.getDataNormalized();
                dataSeries = ConvertMatrixToDataSeries(timeStamps, counts);
            }
            else
            {
                int[,] counts = backendData.getData();
                dataSeries = ConvertMatrixToDataSeries(timeStamps, counts);
            }

            _mainChart.Assign<FastLineRenderableSeries>(dataSeries, 32, ColorIndices);
        }

        /// <summary>
        /// Row i of the matrix becomes series i, named after channel i of the snapshot taken at
        /// start. A 3×1000 matrix therefore yields three series of 1000 points. An empty timestamp
        /// array yields no series, so the chart is assigned an empty list.
        /// </summary>
        private List<IChartSeries> ConvertMatrixToDataSeries<T>(double[] timeStamps, T[,] data) where T : IComparable
        {
            List<IChartSeries> dataSeries = new();

            if (timeStamps.Length == 0)
            {
                return dataSeries;
            }

            for (int i = 0; i < data.GetLength(0); i++)
            {
                XyDataSeries<double, T> xyDataSeries = new(timeStamps, data.GetRow(i))
                {
                    SeriesName = _counterMeasurement.MainChannelsAtStart.GetChannelDescription(i),
                };

                dataSeries.Add(xyDataSeries);
            }

            return dataSeries;
        }
    }
}
