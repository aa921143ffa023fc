/*
 * Lets a SciChart numeric or logarithmic axis clamp its range to optional LimitMin and LimitMax
 * values, where NaN means no limit on that side. Both axis types override CalculateYRange and
 * GetMaximumRange and pass the base result through LimitableAxisHelpers.AdjustRange. That helper
 * strips the axis GrowBy padding from the base range, applies the limits to the unpadded values
 * and then pads the result again, so the padding lands once, outside the limits.
 */
using System.Windows;
using SciChart.Charting.Common.Extensions;
using SciChart.Charting.Services;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;
using SciChart.Data.Model;

namespace Charts;

public class LimitableNumericAxis : NumericAxis, ILimitableAxis
{
    /// <summary>
    /// NaN, the default for both limits, leaves that side of the range to the data; AdjustRange
    /// tests each limit with double.IsNaN.
    /// </summary>
    public static readonly DependencyProperty LimitMaxProperty =
        DependencyProperty.Register(nameof(LimitMax), typeof(double), typeof(LimitableNumericAxis),
            new PropertyMetadata(double.NaN));

    public static readonly DependencyProperty LimitMinProperty =
        DependencyProperty.Register(nameof(LimitMin), typeof(double), typeof(LimitableNumericAxis),
            new PropertyMetadata(double.NaN));

    public double LimitMax
    {
        get => (double)GetValue(LimitMaxProperty);
        set => SetValue(LimitMaxProperty, value);
    }

    public double LimitMin
    {
        get => (double)GetValue(LimitMinProperty);
        set => SetValue(LimitMinProperty, value);
    }

    public override IRange? CalculateYRange(RenderPassInfo renderPassInfo)
    {
        var range = base.CalculateYRange(renderPassInfo).AsDoubleRange();
        return range == null ? null : LimitableAxisHelpers.AdjustRange(this, range);
    }

    /// <summary>
    /// If the base maximum range does not convert to a double range, the base range is returned
    /// unchanged, so the limits act only on double ranges.
    /// </summary>
    public override IRange GetMaximumRange()
    {
        var range = base.GetMaximumRange().AsDoubleRange();
        return range == null ? base.GetMaximumRange() : LimitableAxisHelpers.AdjustRange(this, range);
    }
}

public class LimitableLogarithmicNumericAxis : LogarithmicNumericAxis, ILimitableAxis
{
    /// <summary>
    /// AddOwner reuses the same property and its NaN default, so both axis classes share one
    /// LimitMax and one LimitMin identifier.
    /// </summary>
    public static readonly DependencyProperty LimitMaxProperty =
        LimitableNumericAxis.LimitMaxProperty.AddOwner(typeof(LimitableLogarithmicNumericAxis));

    public static readonly DependencyProperty LimitMinProperty =
        LimitableNumericAxis.LimitMinProperty.AddOwner(typeof(LimitableLogarithmicNumericAxis));

    public double LimitMax
    {
        get => (double)GetValue(LimitMaxProperty);
        set => SetValue(LimitMaxProperty, value);
    }

    public double LimitMin
    {
        get => (double)GetValue(LimitMinProperty);
        set => SetValue(LimitMinProperty, value);
    }

    public override IRange? CalculateYRange(RenderPassInfo renderPassInfo)
    {
        var range = base.CalculateYRange(renderPassInfo)?.AsDoubleRange();
        return range == null ? null : LimitableAxisHelpers.AdjustRange(this, range);
    }

    public override IRange GetMaximumRange()
    {
        var range = base.GetMaximumRange().AsDoubleRange();
        return range == null ? base.GetMaximumRange() : LimitableAxisHelpers.AdjustRange(this, range);
    }
}

internal static class LimitableAxisHelpers
{
    /// <summary>
    /// A range with an infinite or NaN end comes back untouched, and so does any range when neither
    /// limit is set; otherwise each set limit replaces its end, and an unset side is taken from the
    /// unpadded data.
    /// </summary>
    public static IRange AdjustRange(ILimitableAxis axis, IRange<double> range)
    {
        if (!double.IsFinite(range.Min) || !double.IsFinite(range.Max))
        {
            return range;
        }

        var min = axis.LimitMin;
        var max = axis.LimitMax;

        // Moves value away from itself to keep a nonzero span beside a one-sided limit. 20 with
        // multiplier 1 gives 22. For 0 with range.Diff 50, Log10 is about 1.7, minus 3 rounds up
        // to -1, so the step is 0.1.
        double Offset(double value, int multiplier)
        {
            const double offsetPercent = 0.1;

            // Shift the axis by 10% of the value or by roughly a thousandth of the range if the value is 0
            var offset = value == 0.0
                ? Math.Abs(Math.Pow(10.0, Math.Ceiling(Math.Log10(range.Diff) - 3.0)))
                : offsetPercent * Math.Abs(value);

            return value + multiplier * offset;
        }

        if (double.IsNaN(min) && double.IsNaN(max))
        {
            return range;
        }

        // Only LimitMin is set, so the upper end is the larger of the unpadded data maximum and
        // LimitMin plus its offset. With LimitMin 20 and data up to 15, the range becomes 20 to 22
        // before GrowBy is applied again.
        if (double.IsNaN(max))
        {
            return ApplyGrowBy(axis, new DoubleRange(axis.LimitMin, Math.Max(RevertGrowBy(axis, range).Max, Offset(axis.LimitMin, 1))));
        }

        if (double.IsNaN(min))
        {
            return ApplyGrowBy(axis, new DoubleRange(Math.Min(RevertGrowBy(axis, range).Min, Offset(axis.LimitMax, -1)), axis.LimitMax));
        }

        return ApplyGrowBy(axis, new DoubleRange(axis.LimitMin, axis.LimitMax));
    }

    private static IRange ApplyGrowBy(IAxis axis, IRange<double> range)
    {
        if (axis != null)
        {
            if (axis.GrowBy is null)
            {
                return range;
            }

            if (axis is ILogarithmicAxis logAxis)
            {
                var logBase = axis.IsLogarithmicAxis ? logAxis.LogarithmicBase : 0.0;
                return range.GrowByLog(axis.GrowBy.Min, axis.GrowBy.Max, logBase);
            }
        }

        return new DoubleRange(range.Min, range.Max).GrowBy(axis.GrowBy.Min, axis.GrowBy.Max);
    }

    /// <summary>
    /// Undoes GrowBy by growing with negative fractions scaled to the padded width. With GrowBy 0.1
    /// on both sides, 0 to 10 pads to -1 to 11, a width of 12. Then -0.1/1.2 of 12 trims 1 from
    /// each end, giving 0 to 10.
    /// </summary>
    public static IRange<double> RevertGrowBy(IAxis axis, IRange<double> range)
    {
        if (axis.GrowBy is null)
        {
            return range;
        }

        var d1 = -axis.GrowBy.Min / (1 + axis.GrowBy.Min + axis.GrowBy.Max);
        var d2 = -axis.GrowBy.Max / (1 + axis.GrowBy.Min + axis.GrowBy.Max);

        if (axis is ILogarithmicAxis logAxis)
        {
            double logBase = axis.IsLogarithmicAxis ? logAxis.LogarithmicBase : 0.0;
            return (IRange<double>)new DoubleRange(range.Min, range.Max).GrowByLog(d1, d2, logBase);
        }
        else
        {
            return new DoubleRange(range.Min, range.Max).GrowBy(d1, d2);
        }
    }
}
