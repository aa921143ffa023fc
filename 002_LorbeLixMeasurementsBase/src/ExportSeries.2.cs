/*
 * Holds a chart data series' name together with the X and Y value lists it returns, ready for
 * export.
 */
using System.Collections;
using SciChart.Charting.Model.DataSeries;

namespace LorbeLix.Measurements.Base;

public class ExportSeries
{
    public string   Name { get; }
    public IList    X    { get; }
    public IList    Y    { get; }

    public ExportSeries(IDataSeries dataSeries)
    {
        Name = dataSeries.SeriesName;
        X    = dataSeries.XValues;
        Y    = dataSeries.YValues;
    }
}
