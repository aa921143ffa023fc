/*
 * Fits a model curve to measured points by nonlinear least squares with MathNet's
 * Levenberg-Marquardt minimizer. Derived models supply the curve value and its partial derivatives
 * per parameter, and can optionally supply start estimates, a sign cleanup and an x origin.
 * GetStartParameters is meant to run first: it fills every parameter the configuration leaves open
 * from EstimateParameters. FitCurve then takes those start values, shifts x by GetOrigin, and
 * either evaluates the curve as it stands when every parameter is fixed or runs Fit. Fit restarts
 * the minimizer from its own result until the objective stops dropping. It accepts the result only
 * if the run settled, there are more points than free parameters, the curve beats the data mean
 * and the scaled Jacobian yields finite standard errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Optimization;

using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base.Fitting.Implementations;

/// <summary>
/// Base class for fitting models which are fitted using the Levenberg-Marquardt algorithm.
/// </summary>
public abstract class FittingModelBase : IFittingModel
{
    /// <summary>
    /// Minimum residual improvement, relative to the squared spread of the plotted
    /// values, between two consecutive Levenberg-Marquardt runs for the Levenberg-Marquardt
    /// process to be assumed finished.
    /// </summary>
    private const double _improvementTolerance = 0.0001;

    /// <summary>
    /// Maximum number of times the Levenberg-Marquardt algorithm is restarted from the best
    /// parameters it has found.
    /// </summary>
    private const int _restarts = 5;

    /// <summary>
    /// Parameter directions whose smallest singular value is not above this do not
    /// determine a solution anymore, meaning that its covariance is unbounded.
    /// </summary>
    private const double _singularityTolerance = 1e-11;

    /// <summary>
    /// Gets the stable identifier of the model.
    /// </summary>
    /// <returns>The stable model identifier.</returns>
    public abstract string Id
    {
        get;
    }

    /// <summary>
    /// Gets the display name of the model.
    /// </summary>
    /// <returns>The model name.</returns>
    public abstract string Name
    {
        get;
    }

    /// <summary>
    /// Gets the LaTeX formula of the model with placeholders for the parameter IDs
    /// e.g. <c>{amplitude}</c>.
    /// </summary>
    /// <returns>The LaTeX formula of the model.</returns>
    public abstract string Formula
    {
        get;
    }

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
    protected abstract double Evaluate(Vector<double> parameters, double x);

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
    protected abstract void Derivative(Vector<double> parameters, double x, Span<double> into);

    /// <summary>
    /// Gets the parameters of the model in the order in which they are part of
    /// the parameter vector used for evaluating the model and initial guesses.
    /// </summary>
    public IReadOnlyList<FittingParameterDefinition> Parameters
    {
        get;
    }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="parameters">
    /// The parameters of the model in the order in which they are part of the parameter vector.
    /// </param>
    protected FittingModelBase(params FittingParameterDefinition[] parameters)
    {
        // Parameters keeps the constructor's order, and every parameter vector, Jacobian column,
        // estimate array, fixed flag and reported result below is indexed in that same order.
        Parameters = parameters.AsReadOnly();
    }

    /// <summary>
    /// Creates the <seealso cref="IObjectiveModel"/> that describes the model for
    /// nonlinear minimization by Levenberg-Marquardt. Derived models can override
    /// this for closed form runtime enhancements.
    /// </summary>
    /// <param name="xData">
    /// The x values of the data points.
    /// </param>
    /// <param name="yData">
    /// The y values of the data points.
    /// </param>
    /// <returns>
    /// The <seealso cref="IObjectiveModel"/> describing the model.
    /// </returns>
    protected virtual IObjectiveModel CreateObjectiveModel(Vector<double> xData, Vector<double> yData)
    {
        // MathNet calls EvaluateCurve for the residuals and EvaluateJacobian for the gradient at
        // each trial parameter vector; an override must keep the same parameter order so the fixed
        // flags and the scales passed to the minimizer still line up.
        return ObjectiveFunction.NonlinearModel(
            EvaluateCurve,
            EvaluateJacobian,
            xData,
            yData);
    }

    /// <summary>
    /// Calculates the curve values of the model for the given parameters.
    /// </summary>
    /// <param name="parameters">
    /// The model parameters in the order of <seealso cref="Parameters"/>.
    /// </param>
    /// <param name="xData">
    /// The x values.
    /// </param>
    /// <returns>
    /// The curve values.
    /// </returns>
    private Vector<double> EvaluateCurve(Vector<double> parameters, Vector<double> xData)
    {
        // One model value per x value, in the same order, so the result lines up with the y vector
        // for residuals and R².
        double[] curve = new double[xData.Count];

        for (int i = 0; i < curve.Length; i++)
        {
            curve[i] = Evaluate(parameters, xData[i]);
        }

        return new DenseVector(curve);
    }

    /// <summary>
    /// Calculates the jacobian of the model for the given parameters.
    /// </summary>
    /// <remarks>
    /// Computes the partial derivatives of all parameters of the model, fixed ones included.
    /// </remarks>
    /// <param name="parameters">
    /// The model parameters in the order of <seealso cref="Parameters"/>.
    /// </param>
    /// <param name="xData">
    /// The x values.
    /// </param>
    /// <returns>
    /// The jacobian of the model (rows with partial derivatives at the same x value,
    /// columns with partial derivatives of the same parameter).
    /// </returns>
    private Matrix<double> EvaluateJacobian(Vector<double> parameters, Vector<double> xData)
    {
        int dataPoints = xData.Count;
        int parameterCount = Parameters.Count;

        // MathNet's DenseMatrix constructor takes its array in column-major order, so entry (row
        // i, column j) sits at j * dataPoints + i; with 3 points and 2 parameters, the derivative
        // of parameter 1 at point 2 lands at index 1 * 3 + 2 = 5.
        double[] values = new double[dataPoints * parameterCount];
        // A single buffer with one slot per parameter is reused for every point; Derivative must
        // overwrite every slot because nothing clears it between points.
        Span<double> derivatives = new double[parameterCount];

        for (int i = 0; i < dataPoints; i++)
        {
            Derivative(parameters, xData[i], derivatives);

            for (int j = 0; j < parameterCount; j++)
            {
                values[(j * dataPoints) + i] = derivatives[j];
            }
        }

        // Fixed parameters keep their column here; TryGetStandardErrors drops them itself, and the
        // minimizer receives the fixed flags separately.
        return new DenseMatrix(dataPoints, parameterCount, values);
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
    public virtual string? GetStartValueError(string parameterId, double value)
    {
        // The default accepts every value; models override this for values their formula cannot
        // take.
        return null;
    }

    /// <summary>
    /// Gets the start parameters for a fit, estimating the ones which are not set.
    /// </summary>
    /// <param name="points">
    /// The points to fit.
    /// </param>
    /// <param name="configuration">
    /// The parameter configuration of the fit.
    /// </param>
    /// <returns>
    /// The start parameters of the model in the order of <seealso cref="Parameters"/>
    /// or <see langword="null"/> if no self estimation could be performed.
    /// </returns>
    public IReadOnlyList<StartParameter>? GetStartParameters(XyData points, FittingConfiguration configuration)
    {
        // Holds the configured start value of each parameter, or null where the configuration has
        // no entry for it or the entry gives no start value.
        double?[] configuredValues = Parameters
            .Select(definition => configuration.GetParameter(definition.Id)?.StartValue)
            .ToArray();

        // Only estimate the parameters if the user left one of them to us.
        double[]? estimates = configuredValues.Any(v => !v.HasValue) ? EstimateParameters(GetModelX(points, configuration), points.Y) : null;
        // Configured values take precedence over estimates, and an estimate is used only where it
        // exists, lies inside the estimate array and is finite; a linear fit with only the slope
        // configured still estimates both values but uses only the background estimate.
        double?[] coldGuess = configuredValues.Select((v, k) => v ?? GetFiniteEstimate(estimates, k)).ToArray();

        // A parameter that is neither configured nor usably estimated leaves no start point, so
        // the whole set is refused rather than filled with an arbitrary value.
        if (coldGuess.Any(v => !v.HasValue))
        {
            return null;
        }

        return Parameters
            .Select((definition, k) => new StartParameter(definition.Id, coldGuess[k]!.Value))
            .ToArray();
    }

    /// <summary>
    /// Fits the model to the points with the given start parameters with Levenberg-Marquardt.
    /// </summary>
    /// <param name="points">
    /// The points to fit.
    /// </param>
    /// <param name="configuration">
    /// The parameter configuration of the fit.
    /// </param>
    /// <param name="startParameters">
    /// The start parameters of the model in the order of <seealso cref="Parameters"/>.
    /// </param>
    /// <returns>
    /// The result of the fit.
    /// </returns>
    public FitResult FitCurve(XyData points, FittingConfiguration configuration, IReadOnlyList<StartParameter> startParameters)
    {
        // Start values are matched to parameters by ID, so the caller's order does not matter;
        // with duplicate IDs the first one wins, and IDs the model does not know are ignored.
        StartParameter?[] orderedStart = Parameters
            .Select(definition => startParameters.FirstOrDefault(p => p.Id == definition.Id))
            .ToArray();

        // A parameter without a start value is a caller error; it is reported through Checker and
        // answered with a failed fit.
        if (orderedStart.Any(p => p == null))
        {
            Checker.ShouldNotBeHere("The start parameters do not cover every parameter of {ModelId}", [Id]);
            return FitResult.Failed;
        }

        double[] initialGuess = orderedStart.Select(p => p!.Value).ToArray();

        // A NaN or infinite start would spoil the Jacobian and the scales, so such a start fails
        // before any minimizing.
        if (initialGuess.Any(v => !double.IsFinite(v)))
        {
            return FitResult.Failed;
        }

        bool[] isFixed = Parameters.Select(definition => configuration.IsFixed(definition.Id)).ToArray();

        // Restore the actual x values, the plot may be positioned around an offset.
        double[] xData = GetModelX(points, configuration);

        // With nothing free there is nothing to minimize, so the start values are reported as the
        // result.
        if (isFixed.All(f => f))
        {
            return FixedFit(initialGuess, xData, points.Y);
        }

        return Fit(initialGuess, isFixed, xData, points.Y);
    }

    /// <summary>
    /// Evaluates a parameter set without minimizing, for when every parameter is fixed.
    /// </summary>
    /// <param name="parameters">
    /// The parameter set in the order of <seealso cref="Parameters"/>.
    /// </param>
    /// <param name="xData">
    /// The x values of the data points.
    /// </param>
    /// <param name="yData">
    /// The y values of the data points.
    /// </param>
    /// <returns>
    /// The result of the fit.
    /// </returns>
    private FitResult FixedFit(double[] parameters, double[] xData, double[] yData)
    {
        // The curve is evaluated with the parameters as given, before Normalize, while the
        // reported values are the normalized copy.
        Vector<double> fittedValues = EvaluateCurve(
            new DenseVector(parameters),
            new DenseVector(xData));

        double[] reported = Normalized(parameters);

        // A fixed fit always counts as converged with zero standard errors; unlike Fit it skips
        // the ExplainsData check, so even a curve worse than the mean is reported.
        return new FitResult
        {
            Converged = true,
            Parameters = Parameters
                .Select((definition, k) => new FittedParameter(definition.Id, reported[k], 0d))
                .ToArray(),
            FittedValues = fittedValues.ToArray(),
            RSquared = GetRSquared(yData, fittedValues)
        };
    }

    /// <summary>
    /// Estimates the parameters from the data points,
    /// used as an initial guess where the user left a parameter to the algorithm.
    /// </summary>
    /// <remarks>
    /// Models which can estimate their parameters should override this.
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
    protected virtual double[]? EstimateParameters(double[] xData, double[] yData)
    {
        // The default gives no estimates, so GetStartParameters returns null unless every
        // parameter is configured.
        return null;
    }

    /// <summary>
    /// Cleans up a parameter set before it is used to evaluate the model.
    /// </summary>
    /// <remarks>
    /// The model does not distinguish the signs of parameters which only enter
    /// the model squared or symmetrically so that the sign is not uniquely defined.
    /// </remarks>
    /// <param name="parameters">
    /// The parameter set in the order of <seealso cref="Parameters"/>.
    /// </param>
    protected virtual void Normalize(double[] parameters)
    {
    }

    /// <summary>
    /// Returns a normalized copy of the given parameters.
    /// </summary>
    /// <param name="parameters">
    /// The parameter set in the order of <seealso cref="Parameters"/>.
    /// </param>
    /// <returns>
    /// The normalized parameters.
    /// </returns>
    private double[] Normalized(IEnumerable<double> parameters)
    {
        double[] normalized = parameters.ToArray();
        // Normalize works in place, so it runs on a new array and the caller's values or the
        // minimizer's result keep their raw signs.
        Normalize(normalized);
        return normalized;
    }

    /// <summary>
    /// Gets the origin the x values of the plotted points are moved to before fitting,
    /// so a t = 0 instead of an absolute time as a model parameter.
    /// </summary>
    /// <param name="points">
    /// The points to fit.
    /// </param>
    /// <param name="configuration">
    /// The parameter configuration of the fit.
    /// </param>
    /// <returns>
    /// The origin of the model x values.
    /// </returns>
    protected virtual double GetOrigin(XyData points, FittingConfiguration configuration)
    {
        // The default keeps absolute x values; GetModelX shifts only when an override returns a
        // nonzero origin.
        return 0d;
    }

    /// <summary>
    /// Gets the x values the model is evaluated for, moved to the model origin.
    /// </summary>
    /// <param name="points">
    /// The points to fit.
    /// </param>
    /// <param name="configuration">
    /// The parameter configuration of the fit.
    /// </param>
    /// <returns>
    /// The x values for the model.
    /// </returns>
    private double[] GetModelX(XyData points, FittingConfiguration configuration)
    {
        double origin = GetOrigin(points, configuration);

        // An origin of exactly zero skips the shift; otherwise every x becomes x - origin, e.g. x
        // = 1005 with origin 1000 becomes 5.
        if (origin == 0d)
        {
            return points.X;
        }

        return points.X.Select(x => x - origin).ToArray();
    }

    /// <summary>
    /// Fits the model with Levenberg-Marquardt.
    /// </summary>
    /// <param name="initialGuess">
    /// The start parameters in the order of <seealso cref="Parameters"/>.
    /// </param>
    /// <param name="isFixed">
    /// Which parameters are fixed to their start value.
    /// </param>
    /// <param name="xData">
    /// The x values of the data points, moved to the model origin.
    /// </param>
    /// <param name="yData">
    /// The y values of the data points.
    /// </param>
    /// <returns>
    /// The result of the fit.
    /// </returns>
    private FitResult Fit(double[] initialGuess, bool[] isFixed, double[] xData, double[] yData)
    {
        DenseVector x = new DenseVector(xData);
        DenseVector y = new DenseVector(yData);

        // The objective holds x and y for all runs; each Minimize call below hands it a new start
        // point together with the fixed flags.
        IObjectiveModel objective = CreateObjectiveModel(x, y);

        // A fit may be restarted from its own result and the problem checks its iteration
        // count per run, keep the individual runs short and limited instead.
        LevenbergMarquardtMinimizer minimizer = new LevenbergMarquardtMinimizer(
            initialMu: 1e-3,
            gradientTolerance: 1e-15,
            stepTolerance: 1e-15,
            functionTolerance: 1e-15,
            maximumIterations: 50);

        // The restart loop stops once a restart lowers the objective by no more than this share of
        // the data's squared spread; for y = {1, 2, 3} the spread is 2 and the threshold 0.0001 *
        // 2 = 0.0002.
        double intolerableResidual = _improvementTolerance * GetSquaredSpread(yData);

        NonlinearMinimizationResult result;
        // settled stays false unless some restart improved by no more than that threshold, so a
        // first run that is never restarted cannot count as converged.
        bool settled = false;

        try
        {
            result = Minimize(initialGuess);

            // A settled run is restarted from its own result until a restart
            // no longer improves it noticeably.
            for (int restart = 0; restart < _restarts && IsSettled(result) && !settled; restart++)
            {
                double residualBefore = result.ModelInfoAtMinimum.Value;

                // Restarting from the minimum also recomputes the scales from the Jacobian at that
                // point.
                result = Minimize(result.MinimizingPoint.ToArray());

                // The improvement is the drop in the objective value from the previous run; a
                // restart that makes things worse gives a negative drop and also ends the loop.
                settled = residualBefore - result.ModelInfoAtMinimum.Value <= intolerableResidual;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or NonConvergenceException)
        {
            // The problem MathNET ran into cannot be acted upon by the user.
            return FitResult.Failed;
        }

        // The last run must have stopped at a settled exit and the restarts must have levelled
        // off; using up all five restarts while still improving leaves the fit unconverged.
        bool converged = IsSettled(result) & settled;

        // An underdetermined model does not describe the data, its parameters are chosen by the
        // start guess which is why the standard errors cannot be calculated for it. Such a
        // "fit" is not reported, no fit info is shown for it.
        bool determined = xData.Length > isFixed.Count(f => !f);
        // More points than free parameters are required, e.g. four free parameters need at least
        // five points, and the curve must also beat the data mean according to ExplainsData.
        converged = converged && determined && ExplainsData(yData, result.MinimizedValues);

        // Only the reported values are normalized; the minimizer's result keeps its raw signs.
        double[] fitted = converged ? Normalized(result.MinimizingPoint) : [];
        double[] errors = [];

        try
        {
            // The && skips the error calculation for a fit that is already rejected. The
            // residuals' sign does not matter because only their squared sum is used, and a
            // singular system turns the result into an unconverged fit rather than a failure.
            converged = converged && TryGetStandardErrors(
                new DenseVector(fitted),
                isFixed,
                x,
                result.MinimizedValues - y,
                out errors);
        }
        catch (NonConvergenceException)
        {
            // Calculating the standard errors has to call the singular value decomposition
            // which may fail on a non finite jacobian.
            return FitResult.Failed;
        }

        // ExhaustedIterations is reported even for an unconverged fit, while parameters, fitted
        // values and R² are filled only for a converged one.
        return new FitResult
        {
            Converged = converged,
            Parameters = converged
                ? Parameters
                    .Select((definition, k) => new FittedParameter(definition.Id, fitted[k], errors[k]))
                    .ToArray()
                : [],
            FittedValues = converged ? result.MinimizedValues.ToArray() : [],
            RSquared = converged ? GetRSquared(yData, result.MinimizedValues) : double.NaN,
            ExhaustedIterations = result.ReasonForExit == ExitCondition.ExceedIterations
        };

        NonlinearMinimizationResult Minimize(double[] start)
        {
            // No lower or upper bounds are passed; fixed parameters stay at their start values
            // through the isFixed flags.
            return minimizer.FindMinimum(
                objective,
                start,
                null,
                null,

                // Scale the parameters and their increments, the model spans orders of
                // magnitude and the parameter increment would otherwise be a fraction
                // of every single parameter.
                GetScales(new DenseVector(start), x),
                isFixed);
        }
    }

    /// <summary>
    /// Checks whether a Levenberg-Marquardt run stopped at a point where it could make
    /// no further progress, as opposed to being stopped when it ran out of iterations
    /// or ran into invalid values.
    /// </summary>
    /// <param name="result">
    /// The result of the run.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the run settled,
    /// otherwise <see langword="false"/>.
    /// </returns>
    private static bool IsSettled(NonlinearMinimizationResult result)
    {
        // These exits mean the minimizer stopped because the steps, the gradient or the residual
        // became negligible; ExceedIterations and every other exit count as unsettled.
        return result.ReasonForExit is ExitCondition.RelativePoints
            or ExitCondition.RelativeGradient
            or ExitCondition.AbsoluteGradient
            or ExitCondition.Converged;
    }

    /// <summary>
    /// Checks whether the direction of every enabled parameter is spanned by the data.
    /// </summary>
    /// <remarks>
    /// A parameter with no influence on the data, or whose direction aliases with those of
    /// others, does not have a unique solution. The directions are orthogonalized and the
    /// singular values of the result are checked instead of checking for linear independence.
    /// </remarks>
    /// <param name="directions">
    /// The directions of the parameters, columns with the values of the data points.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if every parameter direction is spanned by the data,
    /// otherwise <see langword="false"/>.
    /// </returns>
    private static bool DeterminesParameters(Matrix<double> directions)
    {
        Matrix<double> orthogonalized;

        try
        {
            // The R factor of this QR decomposition has the same singular values as the directions
            // themselves, because Q has orthonormal columns.
            orthogonalized = (directions.GramSchmidt() as MathNet.Numerics.LinearAlgebra.Factorization.QR<double>)!.R;
        }
        catch (ArgumentException)
        {
            // The directions are rank deficient (e.g. <c>exp(-x)</c> and <c>x exp(-x)</c> where a fixed
            // parameter is pushed to infinity and makes the other one parallel).
            return false;
        }

        double[] singularValues = orthogonalized.Svd(false).S.ToArray();

        // Each column was divided by its length beforehand, so the smallest singular value is a
        // relative measure; 1e-11 or below counts as a direction the data does not resolve.
        return singularValues.Min() > _singularityTolerance;
    }

    /// <summary>
    /// Gets the squared spread of the values around their mean (around zero if all values
    /// are equal), used as a baseline for convergence.
    /// </summary>
    /// <param name="yData">
    /// The values.
    /// </param>
    /// <returns>
    /// The squared spread of the values.
    /// </returns>
    private static double GetSquaredSpread(double[] yData)
    {
        // For constant data the spread around the mean would be zero, and the restart threshold
        // with it, so the spread is taken around zero instead: {5, 5} gives 25 + 25 = 50.
        double mean = yData.All(y => y == yData[0]) ? 0d : yData.Average();
        return yData.Sum(y => (y - mean) * (y - mean));
    }

    /// <summary>
    /// Tries to calculate the standard errors of a set of parameters from the covariance
    /// of the free parameters, the pseudo inverse of <c>J^T J</c> times the reduced chi^2.
    /// </summary>
    /// <param name="parameters">
    /// The parameters of the fit, disabled parameters included.
    /// </param>
    /// <param name="isFixed">
    /// Which parameters are fixed.
    /// </param>
    /// <param name="xData">
    /// The x values of the data points.
    /// </param>
    /// <param name="residuals">
    /// The difference between the fitted and the original values.
    /// </param>
    /// <param name="errors">
    /// The standard errors of the parameters or zero for the fixed parameters.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the standard errors could be calculated,
    /// otherwise <see langword="false"/> if the system is singular and the
    /// fit cannot be reported.
    /// </returns>
    private bool TryGetStandardErrors(
        Vector<double> parameters,
        bool[] isFixed,
        Vector<double> xData,
        Vector<double> residuals,
        out double[] errors)
    {
        // Fixed parameters keep the zero the array starts with.
        errors = new double[parameters.Count];

        // Without a degree of freedom left the standard errors stay zero.
        int[] freeIndexes = Enumerable.Range(0, isFixed.Length).Where(k => !isFixed[k]).ToArray();
        int degreesOfFreedom = xData.Count - freeIndexes.Length;

        if (degreesOfFreedom < 1)
        {
            return true;
        }

        // The Jacobian includes the fixed columns; only the free indexes are kept below.
        Matrix<double> jacobian = EvaluateJacobian(parameters, xData);

        // Scale the directions of the parameters before checking for aliased directions as
        // the parameter increments are scaled the same way while minimizing.
        double[] norms = freeIndexes
            .Select(k => jacobian.Column(k).L2Norm())
            .Select(norm => norm > 0d ? norm : 1d)
            .ToArray();

        // Each free column is divided by its length, and a zero column by 1, so every direction
        // has unit length or is zero before the rank test; e.g. a column 2, 0, 0 becomes 1, 0, 0
        // with a norm of 2.
        Matrix<double> directions = DenseMatrix.Create(
            xData.Count,
            freeIndexes.Length,
            (row, j) => jacobian[row, freeIndexes[j]] / norms[j]);

        // Unresolved parameters make the covariance unbounded, so the fit is refused instead of
        // reporting arbitrary errors.
        if (!DeterminesParameters(directions))
        {
            return false;
        }

        Matrix<double> normalMatrix = directions.TransposeThisAndMultiply(directions);
        // The residual sum of squares divided by the degrees of freedom is the reduced chi-square,
        // which scales the covariance of the column-scaled parameters.
        Matrix<double> gradientCovariance = normalMatrix.PseudoInverse() * (residuals.DotProduct(residuals) / degreesOfFreedom);

        for (int j = 0; j < freeIndexes.Length; j++)
        {
            // Undoing the column scaling divides the standard deviation by the column length: a
            // diagonal entry of 0.09 with a column length of 2 gives 0.3 / 2 = 0.15.
            errors[freeIndexes[j]] = Math.Sqrt(gradientCovariance[j, j]) / norms[j];
        }

        return true;
    }

    /// <summary>
    /// Gets the scales of the parameters, the reciprocals of the L²-norms of their directions.
    /// </summary>
    /// <param name="start">
    /// The start parameters.
    /// </param>
    /// <param name="xData">
    /// The x values of the data points.
    /// </param>
    /// <returns>
    /// The scales of the parameters in the order of <seealso cref="Parameters"/>.
    /// </returns>
    private double[] GetScales(Vector<double> start, Vector<double> xData)
    {
        // The scales come from the Jacobian at the given start, so each restart gets scales that
        // match its own starting point.
        Matrix<double> jacobian = EvaluateJacobian(start, xData);
        double[] scales = new double[start.Count];

        for (int j = 0; j < scales.Length; j++)
        {
            double directionLength = jacobian.Column(j).L2Norm();
            // A longer direction gets a smaller scale, e.g. a column length of 4 gives 0.25. A
            // zero column gives an infinite scale, which falls back to the start's magnitude (3
            // for a start of -3) or to 1 for a start of zero.
            double scale = 1d / directionLength;

            // Avoid zero scales (as errors) which would be taken as fixed parameters by FindMinimum.
            scales[j] = (double.IsFinite(scale) && scale > 0d)
                ? scale
                : (Math.Abs(start[j]) > 0 ? Math.Abs(start[j]) : 1d);
        }

        return scales;
    }

    /// <summary>
    /// Checks whether the fitted values are a plausible description of the data, a coefficient
    /// of determination below zero means worse than the mean.
    /// </summary>
    /// <remarks>
    /// Data whose values do not vary count as explained unless they are all zero.
    /// </remarks>
    /// <param name="yData">
    /// The values of the data points.
    /// </param>
    /// <param name="fittedValues">
    /// The fitted values.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the fit explains the data, otherwise <see langword="false"/>.
    /// </returns>
    internal static bool ExplainsData(double[] yData, Vector<double> fittedValues)
    {
        // Empty data, a length mismatch, or any NaN or infinite fitted value never counts as
        // explaining the data.
        if (yData.Length == 0 || fittedValues.Count != yData.Length || !fittedValues.All(double.IsFinite))
        {
            return false;
        }

        // R² is undefined for constant data, so nonzero constant data counts as explained and
        // all-zero data does not.
        if (yData.All(y => y == yData[0]))
        {
            return yData[0] != 0d;
        }

        return GoodnessOfFit.CoefficientOfDetermination(fittedValues, yData) > 0d;
    }

    /// <summary>
    /// Gets the coefficient of determination of the fit.
    /// </summary>
    /// <param name="yData">
    /// The y values of the plotted points.
    /// </param>
    /// <param name="fittedValues">
    /// The fitted values.
    /// </param>
    /// <returns>
    /// The coefficient of determination.
    /// </returns>
    private static double GetRSquared(double[] yData, Vector<double> fittedValues)
    {
        // This uses the same constant-data rule as ExplainsData but yields NaN, so a fixed fit of
        // constant data reports NaN for R².
        if (yData.Length == 0 || yData.All(y => y == yData[0]))
        {
            // The values do not vary around their mean, there is nothing to explain.
            return double.NaN;
        }

        return GoodnessOfFit.CoefficientOfDetermination(fittedValues, yData);
    }

    /// <summary>
    /// Smooths the given values with a moving average of the given window,
    /// used to estimate start parameters from noisy values.
    /// </summary>
    /// <param name="yData">
    /// The values to smooth.
    /// </param>
    /// <param name="window">
    /// The width of the averaged neighborhood of a value.
    /// </param>
    /// <returns>
    /// The smoothed values.
    /// </returns>
    protected static double[] Smooth(double[] yData, int window)
    {
        // Only half the window is used on each side, so the effective width is 2 * half + 1: a
        // window of 4 averages 5 values, and a window of 1 leaves the data unchanged.
        int half = window / 2;

        if (half <= 0)
        {
            // The input array itself is returned, not a copy.
            return yData;
        }

        // prefix[i] holds the sum of the first i values, so any range sum takes one subtraction
        // and the smoothing stays linear in the number of points.
        double[] prefix = new double[yData.Length + 1];

        for (int i = 0; i < yData.Length; i++)
        {
            prefix[i + 1] = prefix[i] + yData[i];
        }

        double[] smoothed = new double[yData.Length];

        for (int i = 0; i < yData.Length; i++)
        {
            // Near the ends the neighborhood is cut at the array bounds and the average divides by
            // the smaller count: for {1, 2, 3, 4, 5} with window 3, index 0 gives (1 + 2) / 2 =
            // 1.5 and index 2 gives (2 + 3 + 4) / 3 = 3.
            int start = Math.Max(0, i - half);
            int end = Math.Min(yData.Length, i + half + 1);

            smoothed[i] = (prefix[end] - prefix[start]) / (end - start);
        }

        return smoothed;
    }

    /// <summary>
    /// Gets an estimated parameter value or <see langword="null"/> if the estimation
    /// is not usable (missing, non finite).
    /// </summary>
    /// <param name="estimates">
    /// The estimated parameter values or <see langword="null"/> if no estimation was performed.
    /// </param>
    /// <param name="index">
    /// The index of the parameter.
    /// </param>
    /// <returns>
    /// The estimated value.
    /// </returns>
    private static double? GetFiniteEstimate(double[]? estimates, int index)
    {
        // An estimate array shorter than Parameters yields null for the missing indexes instead of
        // throwing.
        if (estimates is null || index >= estimates.Length || !double.IsFinite(estimates[index]))
        {
            return null;
        }

        return estimates[index];
    }
}
