using System.Collections.Generic;
using SciChart.Charting.Visuals;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

/// <summary>
/// monitorData is untyped and may be null; each implementation decides what it accepts.
/// </summary>
internal interface IChartPopulator
{
    // Configures the chart and adds RenderableSeries
    void SetupCharts();

    // Handles measurement data changes. In case of multi-setting measurements (e.g. histogram), the data list
    // contains one element; in case of multi-point measurements (e.g pixel scan), contains all data
    void UpdateMainChart(IReadOnlyList<MeasurementData> data);

    // Handles monitor data - a live data that does not depend on the measurement.
    // For example, oscilloscope data.
    void UpdateMonitorChart(object? monitorData);

    // Clears RenderableSeries data to prepare the charts for new measurement.
    void ClearCharts();
}
