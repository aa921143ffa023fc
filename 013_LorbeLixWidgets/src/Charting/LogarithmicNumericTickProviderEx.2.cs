/*
 * Logarithmic tick provider that falls back when too few ticks are visible. Both overrides run
 * CalculateTicks, so their major and minor lists come from the same rules. Below two visible
 * majors, it merges majors and minors, or else switches to linear numeric ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Model;
using SciChart.Charting.Numerics.DeltaCalculators;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;

namespace LorbeLix.Widgets.Charting;

public class LogarithmicNumericTickProviderEx : LogarithmicNumericTickProvider
{
    protected override IList<double> CalculateMajorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
    {
        return CalculateTicks(tickRange, tickDelta).Item1;
    }

    protected override IList<double> CalculateMinorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
    {
        return CalculateTicks(tickRange, tickDelta).Item2;
    }

    private (IList<double>, IList<double>) CalculateTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
    {
        // Null base results count as empty lists.
        var majorTicks = base.CalculateMajorTicks(tickRange, tickDelta) ?? [];
        var minorTicks = base.CalculateMinorTicks(tickRange, tickDelta, majorTicks) ?? [];

        var visibleCountMajor = majorTicks.Count(tick => tickRange.Min <= tick && tick <= tickRange.Max);
        var visibleCountMinor = minorTicks.Count(tick => tickRange.Min <= tick && tick <= tickRange.Max);

        // Visibility uses the inclusive range, so a tick equal to Min or Max counts.
        if (visibleCountMajor >= 2)
        {
            return (majorTicks, minorTicks);
        }

        // Example: majors 1 and 10 with minors 2 through 9 on range 2 to 8 give 0 visible majors
        // and 7 visible minors, so all 10 sorted ticks become majors.
        if (visibleCountMajor + visibleCountMinor >= 3)
        {
            return (majorTicks.Concat(minorTicks).OrderBy(tick => tick).ToArray(), []);
        }

        // If NumericTickProvider yields nothing, the high-precision provider's result is returned
        // as is.
        var delta = (IAxisDelta<double>)DeltaCalculatorFactory.Numeric.GetDeltaFromRange(tickRange.Min, tickRange.Max, 1, 10);
        majorTicks = _numericTickProvider.GetMajorTicks(tickRange, delta);
        if (majorTicks is { Count: > 0 })
        {
            return (majorTicks, []);
        }

        majorTicks = _highPrecisionNumericTickProvider.GetMajorTicks(tickRange, delta);
        return (majorTicks, []);
    }

    private readonly NumericTickProvider _numericTickProvider = new();
    private readonly HighPrecisionNumericTickProvider _highPrecisionNumericTickProvider = new();
}
