/*
 * Places major ticks only at the whole numbers inside the visible range, and none when the range
 * is huge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Model;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Data.Model;

namespace LorbeLix.Widgets.Charting;

public class ScopeTickProvider : NumericTickProvider
{
    protected override IList<double> CalculateMajorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
    {
        // Compute all integers that lie in the range [range.Min, range.Max].
        var min = Math.Ceiling(tickRange.Min);
        var max = Math.Floor(tickRange.Max);

        // Avoid stupid cases
        if (max >= int.MaxValue || max - min >= 256)
            return [];

        // For a range of 2.3 to 5.8 this gives 3, 4, 5. For 2.2 to 2.8, min 3 exceeds max 2, so
        // the count is 0.
        return Enumerable.Range((int) min, (int) (max - min) + 1).Select(x => (double) x).ToArray();
    }
}
