/*
 * Fits amplitude, time constant and background of a decaying exponential, reading the parameter
 * vector by position in the order of the definitions passed to the base constructor. Starting
 * values come from averaging the first and last quarters of the data and placing the background
 * slightly below the measured minimum. The two averaged end points are then solved for time
 * constant and amplitude.
 */
using MathNet.Numerics.LinearAlgebra;

namespace LorbeLix.Measurements.Base.Fitting.Implementations;

/// <summary>
/// An exponential decay `y = amplitude * e^{-(x - t0) / timeConstant} + background`, applied to the data's
/// lifetime measurement (e.g. a `exp(-t / τ)` trace).
/// 
/// The model is anchored at a fixed origin `t0`, taken from the configured fit range start
/// (`configuration.FitStart`), or — if no start is configured — the first data
/// point's x. Anchoring at the data's absolute x keeps the exponent `-t / timeConstant` from
/// overflowing `Math.Exp` when the data starts at a large time offset; the anchor is not a parameter
/// the optimizer fits. The parameter vector the optimizer sees is `{amplitude, timeConstant, background}`.
/// </summary>
public class ExponentialFittingModel : FittingModelBase
{
    public ExponentialFittingModel() : base([
        new FittingParameterDefinition("amplitude",  "Amplitude", "A", ParameterUnit.Y),
        new FittingParameterDefinition("timeConstant",  "Time constant", "\\tau", ParameterUnit.X),
        new FittingParameterDefinition("background", "Background",   "B", ParameterUnit.Y)
    ])
    {
    }

    public override string Id => "exponential";
    public override string Name => "Exponential";
    public override string Formula => "y = {amplitude} \\, e^{-(t - t_0)/{timeConstant}} + {background}";

    protected override double GetOrigin(XyData points, FittingConfiguration configuration)
    {
        // With no configured start and no points, FirstOrDefault yields 0.
        return configuration.FitStart ?? points.X.FirstOrDefault();
    }

    protected override double Evaluate(Vector<double> parameters, double x)
    {
        var amplitude = parameters[0];
        var timeConstant = parameters[1];
        var background = parameters[2];

        return amplitude * Math.Exp(-x / timeConstant) + background;
    }

    protected override void Derivative(Vector<double> parameters, double x, Span<double> into)
    {
        var amplitude = parameters[0];
        var timeConstant = parameters[1];

        var exponential = Math.Exp(-x / timeConstant);
        into[0] = exponential;
        // d/dτ of e^{−x/τ} is x/τ²·e^{−x/τ}, here scaled by amplitude.
        into[1] = amplitude * x * exponential / (timeConstant * timeConstant);
        into[2] = 1;
    }

    protected override double[]? EstimateParameters(double[] xData, double[] yData)
    {
        // Example: 12 points average 3 from each end. Fewer than 4 points still use one from each
        // end, and a single point is used as both ends.
        var numEdge = Math.Max(1, xData.Length / 4);
        var xFirst = xData.Take(numEdge)
            .Average();
        var yFirst = yData.Take(numEdge)
            .Average();
        var xLast = xData.TakeLast(numEdge)
            .Average();
        var yLast = yData.TakeLast(numEdge)
            .Average();

        var yMin = yData.Min();
        var yMax = yData.Max();
        var ySpan = yMax - yMin;

        // A flat trace, or ends whose averaged x does not increase, gives no estimate.
        if (ySpan <= 0 || xLast <= xFirst)
        {
            return null;
        }

        // Assume the trace has decayed to a background close to (a bit below) the measured
        // minimum, then the two sample points give a linear guess at the time constant:
        //   yFirst - B = A,  yLast - B = A·e^{-(xLast-xFirst)/τ}.
        var background = yMin - 0.05 * ySpan;

        if (yFirst == yLast)
        {
            // Degenerate (identical averages at both ends) — keep the background guess
            // and leave the time constant undetermined.
            return [yFirst - background, double.NaN, background];
        }

        // Solves the two equations for τ. Placing B 5% of the span below the minimum keeps yLast −
        // B at least 0.05·ySpan, so the logarithm's argument stays positive. Example: yFirst − B =
        // 100, yLast − B = 25 and ends 10 apart give τ = 10 / ln 4, about 7.2. A rising trace
        // gives a ratio below 1 and a negative τ.
        var timeConstant = (xLast - xFirst) / Math.Log((yFirst - background) / (yLast - background));
        // Multiplying by e^{xFirst/τ} carries the amplitude measured at xFirst back to x = 0,
        // where the exponential in Evaluate equals 1.
        var amplitude =
                (yFirst - background) * Math.Exp(xFirst / timeConstant);

        return [amplitude, timeConstant, background];
    }
}
