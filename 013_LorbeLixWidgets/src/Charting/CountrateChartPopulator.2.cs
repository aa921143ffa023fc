/*
 * Draws the average count rate of each channel as one column series on a category axis. The first
 * non-empty update swaps the x-axis for a category axis whose labels come from
 * ChannelLabelProvider. Columns are coloured per index by ChannelPalletProvider.
 */
using System.Diagnostics.CodeAnalysis;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;

namespace LorbeLix.Widgets.Charting;

[SuppressMessage("ReSharper", "InconsistentNaming")]
internal class CountrateChartPopulator : YChartPopulator {
    private readonly CountrateMeasurement _countrateMeasurement;

    public override string MainXAxisTitle => "Time (s)";
    public override string MainYAxisTitle => "Average count rate (counts/s)";

    public CountrateChartPopulator(SciChartSurface mainChart, CountrateMeasurement measurement)
        : base(mainChart, null, measurement) {
        _countrateMeasurement = measurement;
    }

    public override void UpdateMainChart(IReadOnlyList<MeasurementData> data) {
        Checker.ShouldBe(data.Count == 1);
        var mainDataSeries = data[0].DataSeries;
        // An empty update returns before the axis swap, leaving the chart and its axis as they
        // were.
        if (mainDataSeries.Count == 0) {
            return;
        }

        // The axis is built only once, so later updates keep the same axis and label provider.
        if (_mainChart.XAxis is not CategoryNumericAxis)
        {
            _mainChart.XAxis = new CategoryNumericAxis {
                AxisAlignment = AxisAlignment.Bottom,
                DrawMajorBands = false,
                LabelProvider = new ChannelLabelProvider(_countrateMeasurement)
            };
        }

        _mainChart.Assign<FastColumnRenderableSeries>(mainDataSeries, 32);
        // Setting ZeroLineY to 0 makes the columns rise from zero.
        _mainChart.RenderableSeries[0].ZeroLineY = 0;
        _mainChart.RenderableSeries[0].PaletteProvider = new ChannelPalletProvider();
        _mainChart.YAxis.AutoRange = AutoRange.Once;
        // The y-range is refitted only while the chart sits at its extents, so a zoom the user set
        // stays in place.
        if (_mainChart.ZoomState == ZoomStates.AtExtents) {
            _mainChart.ZoomExtentsY();
        }
    }
}
