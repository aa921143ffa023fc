/*
 * An axis type with no members beyond its base LimitableLogarithmicNumericAxis and an empty
 * constructor.
 */
using System.Windows;
using Charts;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Extensions;
using SciChart.Data.Model;

namespace LorbeLix.Widgets.Charting;

public class LogarithmicNumericAxisEx : LimitableLogarithmicNumericAxis
{
    public LogarithmicNumericAxisEx()
    {
    }
}
