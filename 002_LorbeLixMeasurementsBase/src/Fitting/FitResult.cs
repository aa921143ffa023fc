/*
 * Carries the outcome of a fit: convergence flags, fitted parameters with their standard errors,
 * the fitted curve values and the coefficient of determination.
 */
using System.Diagnostics.CodeAnalysis;

namespace LorbeLix.Measurements.Base.Fitting;

[SuppressMessage(
    "Design",
    "CA1001:Types that own disposable fields should be disposable",
    Justification = "Broken rule 'Disposable Fields'."
)]
public class FitResult {
    /// <summary>
    /// One shared instance stands for any failed fit, with empty lists and NaN for RSquared.
    /// </summary>
    public static FitResult Failed { get; } = new() {
        Converged = false,
        Parameters = [],
        FittedValues = [],
        RSquared = double.NaN
    };

    public required bool Converged { get; init; }

    /// <summary>
    /// This property is not required, so it is false unless an initializer sets it.
    /// </summary>
    public bool ExhaustedIterations { get; init; }

    public required IReadOnlyList<FittedParameter> Parameters { get; init; }

    public required IReadOnlyList<double> FittedValues { get; init; }

    public required double RSquared { get; init; }
}

public record FittedParameter(string Id, double Value, double StandardError);
