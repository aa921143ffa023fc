/*
 * Produces logarithmic-axis ticks by trying four approaches in order: the base logarithmic ticks,
 * those ticks merged into one list, linear numeric ticks, and high-precision linear ticks. Both
 * tick overrides run the same calculation and each keeps one half of the result, so the whole
 * chain runs once for majors and again for minors. A fallback returns an empty minor list, so the
 * axis then draws only the majors it got.
 */
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Model;
using SciChart.Charting.Numerics.DeltaCalculators;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Data.Model;

namespace LorbeLix.Widgets.Charting;

public class LogarithmicNumericTickProviderEx: LogarithmicNumericTickProvider
{
    private readonly NumericTickProvider _numericTickProvider = new();
    // Needed for huge ranges, can fix that the ticks are too densely packed in two cases:
    // (1) Sometimes LogarithmicNumericTickProvider works, but only after we add in many minor ticks, which causes a HUGE
    // performance problem.
    // (2) NumericTickProvider generates divisions of 0.5 when the range is small (<0.5), which we can't turn off.
    // HighPrecisionNumericTickProvider adds a not-nice way to specify that all divisions should be 0.1.
    private readonly HighPrecisionNumericTickProvider _highPrecisionNumericTickProvider = new();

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
        // Approach 1: if LogarithmicNumericTickProvider works use those ticks, plus minor ticks between.
        var majorTicks = base.CalculateMajorTicks(tickRange, tickDelta) ?? [];
        var minorTicks = base.CalculateMinorTicks(tickRange, tickDelta, majorTicks) ?? [];
        // Only ticks inside the range are counted, so ticks beyond it cannot make an approach look
        // usable.
        var visibleMajorTicks = majorTicks.Count(tick => tickRange.Min <= tick && tick <= tickRange.Max);
        var visibleMinorTicks = minorTicks.Count(tick => tickRange.Min <= tick && tick <= tickRange.Max);
        if (visibleMajorTicks >= 2)
        {
            // For this approach the caller also uses properties like ShowMinorTicksOnly as normal.
            return (majorTicks, minorTicks);
        }
        if (visibleMajorTicks + visibleMinorTicks >= 3)
        {
            // For example, one visible major and two visible minors make three, so all ticks are
            // returned sorted as majors and the minors are left empty.
            return (majorTicks.Concat(minorTicks).OrderBy(tick => tick).ToArray(), []);
        }
        // Approach 2: linear ticks from the numeric tick provider.
        tickDelta = (IAxisDelta<double>)DeltaCalculatorFactory.Numeric.GetDeltaFromRange(tickRange.Min, tickRange.Max, 1, 10);
        majorTicks = _numericTickProvider.GetMajorTicks(tickRange, tickDelta);
        // A null or empty result falls through to the high-precision provider.
        if (majorTicks?.Count > 0)
            return (majorTicks, []);
        // Approach 3: high-precision linear ticks, supporting huge ranges.
        majorTicks = _highPrecisionNumericTickProvider.GetMajorTicks(tickRange, tickDelta);
        return (majorTicks, []);
    }
}
