/*
 * Fits a straight line slope * x + background, with the slope first and the background second in
 * every parameter vector. Its partial derivatives do not depend on the parameters, and its start
 * estimates are the closed form least squares line, so the minimizer starts at or near the
 * solution.
 */
using System;
using System.Linq;

namespace LorbeLix.Measurements.Base.Fitting.Implementations;

/// <summary>
/// Represents the linear model of the fitting models.
/// </summary>
public class LinearFittingModel : FittingModelBase
{
    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public LinearFittingModel()
        : base(
            new FittingParameterDefinition(
                "slope",
                "Slope",
                "m",
                ParameterUnit.YPerX),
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
    public override string Id => "linear";

    /// <summary>
    /// Gets the display name of the model.
    /// </summary>
    /// <returns>The model name.</returns>
    public override string Name => "Linear";

    /// <summary>
    /// Gets the LaTeX formula of the model with placeholders for the parameter IDs
    /// e.g. <c>{amplitude}</c>.
    /// </summary>
    /// <returns>The LaTeX formula of the model.</returns>
    public override string Formula => @"y = {slope} \, t + {background}";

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
        double slope = parameters[0];
        double background = parameters[1];

        return slope * x + background;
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
        // The derivative with respect to the slope is x and with respect to the background is 1,
        // independent of the parameter values, so the Jacobian is the same at every step.
        into[0] = x;
        into[1] = 1d;
    }

    /// <summary>
    /// Estimates the parameters from the data points,
    /// used as an initial guess where the user left a parameter to the algorithm.
    /// </summary>
    /// <remarks>
    /// Simple ordinary least squares (<c>m = cov(x, y) / var(x)</c>,
    /// <c>b = ȳ - m x̄</c>).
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
        double meanX = xData.Average();
        double meanY = yData.Average();

        // variance is the sum of squared x deviations, not divided by the count; the covariance
        // sum below lacks the same factor, so it cancels in the slope.
        double variance = xData.Sum(x => (x - meanX) * (x - meanX));

        // When all x values are equal the slope is undefined, so no estimate is given and
        // GetStartParameters returns null unless both parameters are configured.
        if (variance == 0d)
        {
            return null;
        }

        // For x = {0, 1, 2} and y = {1, 3, 5}: the means are 1 and 3, the variance is 2, the
        // covariance sum is 2 + 0 + 2 = 4, the slope is 2 and the background 3 - 2 * 1 = 1. Zip
        // pairs values by index and stops at the shorter array.
        double slope = xData.Zip(yData, (x, y) => (x - meanX) * (y - meanY)).Sum() / variance;
        double offset = meanY - (slope * meanX);

        return [slope, offset];
    }
}
