/*
 * Describes a curve-fitting model by its id, name, parameter definitions and formula. Start values
 * are checked one parameter at a time, start parameters are derived from the points and the
 * configuration, and those start parameters are then passed to FitCurve.
 */
using System.Collections.Generic;

namespace LorbeLix.Measurements.Base.Fitting;

public interface IFittingModel
{
    string Id { get; }
    string Name { get; }
    IReadOnlyList<FittingParameterDefinition> Parameters { get; }
    string Formula { get; }

    string? GetStartValueError(string parameterId, double value);
    IReadOnlyList<StartParameter> GetStartParameters(XyData points, FittingConfiguration configuration);
    FitResult FitCurve(XyData points, FittingConfiguration configuration, IReadOnlyList<StartParameter> startParameters);
}
