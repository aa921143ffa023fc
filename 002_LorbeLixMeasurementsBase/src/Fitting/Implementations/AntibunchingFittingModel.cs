/*
 * Fits a symmetric two-sided exponential dip or peak around a center, scaled by a baseline level.
 * Evaluate and Derivative read the four parameters by position, in the order declared to the base
 * constructor, so reordering the definitions changes their meaning. EstimateParameters derives
 * starting values from the data shape: the baseline from the outer quarters, depth and center from
 * the extreme of a smoothed copy, and the time constant from the half-level crossings.
 */
using MathNet.Numerics.LinearAlgebra;

namespace LorbeLix.Measurements.Base.Fitting.Implementations;

public class AntibunchingFittingModel : FittingModelBase
{
    public AntibunchingFittingModel() : base([
        new FittingParameterDefinition("baseline",  "Baseline", "C", ParameterUnit.Y),
        new FittingParameterDefinition("g2Zero",  "\u200A𝒈⁽²⁾(0)", "g^{(2)}(0)", ParameterUnit.None),
        new FittingParameterDefinition("center", "Center", "t_0", ParameterUnit.X),
        new FittingParameterDefinition("timeConstant", "Time constant",   "\\tau", ParameterUnit.X)
    ])
    {
    }

    public override string Id => "antibunching";
    public override string Name => "Antibunching";
    public override string Formula => "y = {baseline} \\left(1 + \\left({g2Zero} - 1\\right) e^{-\\left|t - {center}\\right|/{timeConstant}}\\right)";

    protected override double Evaluate(Vector<double> parameters, double x)
    {
        var baseline = parameters[0];
        var g2Zero = parameters[1];
        var center = parameters[2];
        var timeConstant = parameters[3];

        // At x = center the bracket becomes g2Zero, so the curve reaches baseline·g2Zero there and
        // returns to baseline far from it.
        return baseline * (1 + (g2Zero - 1) * Math.Exp(-Math.Abs(x - center) / timeConstant));
    }

    protected override void Derivative(Vector<double> parameters, double x, Span<double> into)
    {
        var baseline = parameters[0];
        var g2Zero = parameters[1];
        var center = parameters[2];
        var timeConstant = parameters[3];

        var delta = x - center;
        var abs = Math.Abs(delta);
        var exp = Math.Exp(-abs / timeConstant);
        // shared factor baseline * (g2Zero - 1) * e^{...} of the center and time constant partials
        var factor = baseline * (g2Zero - 1) * exp;

        into[0] = 1 + (g2Zero - 1) * exp;   // dy/d baseline
        into[1] = baseline * exp;            // dy/d g2Zero
        // Math.Sign gives 0 at x == center, where the |x − center| cusp has no derivative.
        into[2] = factor * Math.Sign(delta) / timeConstant; // dy/d center
        into[3] = factor * abs / (timeConstant * timeConstant); // dy/d timeConstant
    }
    
    protected override double[]? EstimateParameters(double[] xData, double[] yData)
    {
        // Fewer than five points give no estimate.
        if (xData.Length < 5)
        {
            return null;
        }

        // Flat plateau level, estimated from outer quarters.
        var numEdge = Math.Max(1, xData.Length / 4);
        // Example: 20 points use the first and last 5 values. Very short inputs still use at least
        // one value from each end.
        var baseline = yData.Take(numEdge)
            .Concat(yData.TakeLast(numEdge))
            .Average();

        // The g2Zero ratio below divides by the baseline, so a non-positive level gives no
        // estimate.
        if (baseline <= 0)
        {
            return null;
        }

        // moving average before the most extreme monitored value (point of maximum deviation)
        var smoothed = Smooth(yData, Math.Max(1, yData.Length / 20));
        var extremeIndex = 0;

        // Keeps the first index with the largest absolute deviation from baseline, so dips and
        // peaks are both found.
        for (var i = 1; i < smoothed.Length; i++)
        {
            if (Math.Abs(smoothed[i] - baseline) > Math.Abs(smoothed[extremeIndex] - baseline))
            {
                extremeIndex = i;
            }
        }

        var g2Zero = smoothed[extremeIndex] / baseline;

        // Keeps the start away from 1, where the exponential term vanishes and center and time
        // constant have no influence. Example: 0.98 becomes 0.95, 1.02 becomes 1.05, and negative
        // ratios become 0.
        g2Zero = g2Zero < 1 ? Math.Clamp(g2Zero, 0, 0.95) : Math.Max(g2Zero, 1.05);

        // Midpoint between baseline and the extreme, used as the level for the half-width
        // crossings.
        var halfLevel = (baseline + smoothed[extremeIndex]) / 2;
        var center = xData[extremeIndex];
        var timeConstant = EstimateTimeConstant(xData, smoothed, extremeIndex, halfLevel);

        return [baseline, g2Zero, center, timeConstant];
    }

    /// <summary>
    /// Half width at `halfLevel`: half the distance across the dip/peak at which the excursion
    /// from `baseline` has fallen to half its extremal value.
    /// 
    /// Analytically: FWHM = 2τ ln2  →  τ = FWHM / (2 ln2).
    ///
    /// A crossing that is not reached is replaced by the respective x-extreme of the data.
    /// If no crossing is reached at all, or the width is not positive, 1/10 of the data span
    /// is returned.
    /// </summary>
    private static double EstimateTimeConstant(double[] xData, double[] smoothed, int extremeIndex, double halfLevel)
    {
        // For a peak the extreme lies above halfLevel, so IsBack tests for values at or below it
        // instead.
        var isDip = smoothed[extremeIndex] < halfLevel;

        bool IsBack(int m) => isDip ? smoothed[m] >= halfLevel : smoothed[m] <= halfLevel;

        double? min = null;

        // Both scans start at the extreme itself. If the extreme equals baseline, halfLevel equals
        // it too, IsBack is true at once on both sides, the width is 0 and the span default
        // applies.
        for (var i = extremeIndex; i >= 0; i--)
        {
            if (IsBack(i))
            {
                min = xData[i];
                break;
            }
        }

        double? max = null;

        for (var i = extremeIndex; i < smoothed.Length; i++)
        {
            if (IsBack(i))
            {
                max = xData[i];
                break;
            }
        }

        // Example: crossings at x 4 and 10 give halfWidth 3 and a time constant of 3 / ln 2, about
        // 4.33.
        var halfWidth = min is null && max is null
            ? 0
            : ((max ?? xData[^1]) - (min ?? xData[0])) / 2;

        return halfWidth > 0 
            ? halfWidth / Math.Log(2)
            : (xData[^1] - xData[0]) / 10; // default time constant of 1/10 of the data span 
    }
}
