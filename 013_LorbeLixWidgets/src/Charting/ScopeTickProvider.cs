/*
 * Places a major tick at every whole number in the range and ignores the delta; ranges spanning
 * 256 or more integers get no ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting;
using SciChart.Charting.Model;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Data.Model;

namespace LorbeLix.Widgets.Charting;

public class ScopeTickProvider: NumericTickProvider
{
    protected override IList<double> CalculateMajorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
    {
        var left = Math.Ceiling(tickRange.Min);
        var right = Math.Floor(tickRange.Max);
        if(right >= int.MaxValue || right - left >= 256)
        {
            return [];
        }
        // For example, 2.3 to 5.8 gives 3, 4 and 5, while 2.2 to 2.8 gives a count of zero and no
        // ticks.
        return Enumerable.Range((int)left, (int)right - (int)left + 1).Select(x => (double)x).ToArray();
    }
}
