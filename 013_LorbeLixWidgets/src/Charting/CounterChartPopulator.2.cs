/*
 * Draws counter traces against time on the main chart only, since no monitor chart is passed to
 * the base. Each update reads the CounterData of the single data item and scales its index into
 * seconds. It then picks the normalized or the raw matrix by the configuration's Normalized flag
 * at that moment. Every matrix row becomes one line series, named after the channel at the same
 * position in the channel list held at start.
 */
using System.Collections.Generic;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Widgets.Charting;

internal class CounterChartPopulator : YyChartPopulator<bool> {
    /// <summary>
    /// Scales each index value into seconds, e.g. 2,500,000,000,000 times 1e-12 gives 2.5 s.
    /// </summary>
    private const double _timeStampMultiplier = 1e-12;
    private readonly CounterMeasurement _counterMeasurement;

    public override Dictionary<bool, string> MainYAxisTitles { get; } =
        new() { [false] = "Counts per bin", [true] = "Count rate (counts/s)" };

    public override string MainXAxisTitle => "Time (s)";

    protected override string MainYAxisPropertyName => nameof(CounterMeasurement.Normalized);

    public CounterChartPopulator(SciChartSurface mainChart, CounterMeasurement measurement)
        : base(mainChart, null, measurement) {
        _counterMeasurement = measurement;
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data) {
        Checker.ShouldBe(data.Count == 1);
        // Backend data of any other type is reported through Checker, and the chart is left
        // untouched.
        if (!(data[0].BackendData is CounterData counterData)) {
            Checker.ShouldNotBeHere();
            return;
        }

        var timeStamps = Array.ConvertAll(counterData.getIndex(), x => x * _timeStampMultiplier);
        List<IDataSeries> mainDataSeries;
        if (_counterMeasurement.Configuration.Normalized) {
            var dataNormalized = counterData.getDataNormalized();
            mainDataSeries = ConvertMatrixToDataSeries(timeStamps, dataNormalized);
        }
        else {
            var data2 = counterData.getData();
            mainDataSeries = ConvertMatrixToDataSeries(timeStamps, data2);
        }


        _mainChart.Assign<FastLineRenderableSeries>(mainDataSeries, 32);
    }

    private List<IDataSeries> ConvertMatrixToDataSeries<T>(double[] timeStamps, T[,] data)
        where T : IComparable {
        var dataSeries = new List<IDataSeries>();
        // No time stamps means nothing to plot, so an empty list is returned and no row is read.
        if (timeStamps.Length == 0) {
            return dataSeries;
        }

        for (var i = 0; i < data.GetLength(0); i++) {
            var ds = new XyDataSeries<double, T>(timeStamps, data.GetRow(i)) {
                SeriesName =
                    _counterMeasurement.MainChannelsAtStart.GetChannelDescription(i)
            };
            dataSeries.Add(ds);
        }

        return dataSeries;
    }
}
