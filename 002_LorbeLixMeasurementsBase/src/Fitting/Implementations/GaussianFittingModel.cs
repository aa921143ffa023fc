/*
 * Fits a single Gaussian peak on a constant background, A exp(-(x - mu)^2 / (2 sigma^2)) + B, with
 * parameters ordered amplitude, mean, standard deviation and background. The base class drives the
 * fit. This model supplies the curve and its analytic partial derivatives, reports zero width
 * start values, makes the width positive, and reads start estimates off a smoothed copy of the
 * data.
 */
using System;
using System.Linq;

namespace LorbeLix.Measurements.Base.Fitting.Implementations;

/// <summary>
/// Represents the Gaussian fitting model.
/// </summary>
public class GaussianFittingModel : FittingModelBase
{
    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public GaussianFittingModel()
        : base(
            new FittingParameterDefinition(
                "amplitude",
                "Amplitude",
                "A",
                ParameterUnit.Y),
            new FittingParameterDefinition(
                "mean",
                "Mean",
                @"\mu",
                ParameterUnit.X),
            new FittingParameterDefinition(
                "standardDeviation",
                "Standard deviation",
                @"\sigma",
                ParameterUnit.X),
            new FittingParameterDefinition(
                "background",
                "Background",
                "B",
                ParameterUnit.Y))
    {
    }

    /// <summary>
    /// Gets the stable identifier of the model.
    /// </summary>
    /// <returns>The stable model identifier.</returns>
    public override string Id => "gauss";

    /// <summary>
    /// Gets the display name of the model.
    /// </summary>
    /// <returns>The model name.</returns>
    public override string Name => "Gaussian";

    /// <summary>
    /// Gets the LaTeX formula of the model with placeholders for the parameter IDs
    /// e.g. <c>{amplitude}</c>.
    /// </summary>
    /// <returns>The LaTeX formula of the model.</returns>
    public override string Formula => @"y = {amplitude} \exp\left(-\frac{(t - {mean})^2}{2{standardDeviation}^2}\right) + {background}";

    /// <summary>
    /// Evaluates the model for for one x value.
    /// </summary>
    /// <param name="parameters">
    /// The model parameters in the order of <seealso cref="Parameters"/>.
    /// </param>
    /// <param name="x">
    /// The x value.
    /// </param>
    /// <returns>
    /// The model value at <paramref name="x"/>,
    /// </returns>
    protected override double Evaluate(MathNet.Numerics.LinearAlgebra.Vector<double> parameters, double x)
    {
        double amplitude = parameters[0];
        double mean = parameters[1];
        double standardDeviation = parameters[2];
        double background = parameters[3];

        double distance = x - mean;

        // A zero standard deviation divides by zero, which is why GetStartValueError reports a
        // zero start width.
        return amplitude * Math.Exp(-(distance * distance) / (2d * standardDeviation * standardDeviation)) + background;
    }

    /// <summary>
    /// Computes the partial derivatives of the model with respect to the parameters for
    /// one x value.
    /// </summary>
    /// <param name="parameters">
    /// The model parameters in the order of <seealso cref="Parameters"/>.
    /// </param>
    /// <param name="x">
    /// The x value.
    /// </param>
    /// <param name="into">
    /// The buffer to write the partial derivatives into,
    /// one value per parameter (derivative with respect to
    /// the parameter of <paramref name="parameters"/>).
    /// </param>
    protected override void Derivative(MathNet.Numerics.LinearAlgebra.Vector<double> parameters, double x, Span<double> into)
    {
        double amplitude = parameters[0];
        double mean = parameters[1];
        double standardDeviation = parameters[2];

        double distance = x - mean;
        // spread is sigma squared; the derivatives reuse the exponential instead of calling
        // Evaluate, and the background enters none of them.
        double spread = standardDeviation * standardDeviation;
        double exponential = Math.Exp(-(distance * distance) / (2d * spread));

        // At x = mean the derivatives for the mean and the width are zero, so points at the peak
        // centre only pin down the amplitude and the background. Sigma enters the curve only
        // squared, so the width derivative flips sign with sigma while the curve does not.
        into[0] = exponential;
        into[1] = amplitude * exponential * distance / spread;
        into[2] = amplitude * exponential * (distance * distance) / (spread * standardDeviation);
        into[3] = 1d;
    }

    /// <summary>
    /// Gets the error message for a start value of a parameter, if the value is wrong for the model.
    /// </summary>
    /// <param name="parameterId">
    /// The ID of the parameter.
    /// </param>
    /// <param name="value">
    /// The start value of the parameter.
    /// </param>
    /// <returns>
    /// The error message or <see langword="null"/> if the value is fine.
    /// </returns>
    public override string? GetStartValueError(string parameterId, double value)
    {
        if (parameterId == "standardDeviation" && value == 0d)
        {
            return "Standard deviation must not be zero";
        }

        return null;
    }

    /// <summary>
    /// Cleans up a parameter set before it is used to evaluate the model.
    /// </summary>
    /// <remarks>
    /// The model does not distinguish the sign of the standard deviation.
    /// </remarks>
    /// <param name="parameters">
    /// The parameter set in the order of <seealso cref="Parameters"/>.
    /// </param>
    protected override void Normalize(double[] parameters)
    {
        // The curve uses sigma only squared, so -2 and 2 give the same curve, and the reported
        // width is made positive.
        parameters[2] = Math.Abs(parameters[2]);
    }

    /// <summary>
    /// Estimates the parameters from the data points,
    /// used as an initial guess where the user left a parameter to the algorithm.
    /// </summary>
    /// <remarks>
    /// The position of the maximum and the width of the half maximum region
    /// can be read off the data directly unless the distribution is skewed.
    /// </remarks>
    /// <param name="xData">
    /// The x values of the data points.
    /// </param>
    /// <param name="yData">
    /// The y values of the data points.
    /// </param>
    /// <returns>
    /// The estimated parameters in the order of <seealso cref="Parameters"/>
    /// or <see langword="null"/> if the parameters cannot be estimated.
    /// </returns>
    protected override double[]? EstimateParameters(double[] xData, double[] yData)
    {
        // The peak and the half maximum region are read off a smoothed curve
        // to reduce the influence of noise.
        double[] smoothed = FittingModelBase.Smooth(yData, Math.Max(1, yData.Length / 20));

        // The smoothing window is a twentieth of the point count and at least 1, so 100 points use
        // a window of 5 (two neighbours per side) and fewer than 40 points are not smoothed. The
        // lowest smoothed value serves as the background, so the estimate assumes an upward peak.
        double background = smoothed.Min();

        int peak = 0;

        // The earliest maximum when the curve is flat at its top.
        for (int i = 1; i < smoothed.Length; i++)
        {
            if (smoothed[i] > smoothed[peak])
            {
                peak = i;
            }
        }

        double amplitude = smoothed[peak] - background;

        // A flat smoothed curve has its maximum at the background, leaving no peak to estimate.
        if (amplitude <= 0d)
        {
            return null;
        }

        double mean = xData[peak];

        // There should be two points at the half maximum, one on each side.
        double half = background + (amplitude / 2d);

        // If no point left of the peak drops to half maximum, the left edge stays at the first x
        // value.
        double left = xData[0];

        for (int i = peak; i >= 0; i--)
        {
            // The first point at or below half maximum is taken, which lies just outside the half
            // maximum region, so the width tends to come out slightly large.
            if (smoothed[i] <= half)
            {
                left = xData[i];
                break;
            }
        }

        // The right edge mirrors the left search and falls back to the last x value.
        double right = xData[^1];

        for (int i = peak; i < smoothed.Length; i++)
        {
            if (smoothed[i] <= half)
            {
                right = xData[i];
                break;
            }
        }

        // right - left spans the full width at half maximum, so halving it gives the half width;
        // e.g. edges at 4 and 6 give 1.
        double halfWidth = (right - left) / 2d;

        if (halfWidth <= 0d)
        {
            // No usable half maximum region, fall back to 10% of the plotted span.
            halfWidth = (xData[^1] - xData[0]) / 10d;
        }

        // For a Gaussian the half width at half maximum is sigma * sqrt(2 ln 2), about 1.1774
        // sigma, so a half width of 1 gives a sigma of about 0.849.
        double standardDeviation = halfWidth / Math.Sqrt(2d * Math.Log(2d));

        return [amplitude, mean, standardDeviation, background];
    }
}
