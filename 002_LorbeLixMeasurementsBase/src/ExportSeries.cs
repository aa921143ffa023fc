/*
 * Holds a chart series' name and its X and Y value lists for export, read once from the series in
 * the constructor.
 */
using System.Collections;
using SciChart.Charting.Model.DataSeries;

namespace LorbeLix.Measurements.Base;

public class ExportSeries
{
    public string Name { get; }

    public IList X { get; }

    public IList Y { get; }

    public ExportSeries(IDataSeries dataSeries)
    {
        Name = dataSeries.SeriesName;
        X = dataSeries.XValues;
        Y = dataSeries.YValues;
    }
}
