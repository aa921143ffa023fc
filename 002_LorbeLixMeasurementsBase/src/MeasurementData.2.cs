/*
 * Groups an optional name, a required backend object of any type and a required list of chart data
 * series.
 */
#nullable enable
using System.Collections.Generic;
using SciChart.Charting.Model;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public class MeasurementData
{
    public string? Name { get; init; }
    public required object BackendData { get; init; }
    public required IList<IDataSeries> DataSeries { get; init; }
}
