namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// The generic, serializable description of one curve-fit parameter: enough for a UI to label,
/// parse and format its value without referencing the model or its fitting library.
/// </summary>
/// <param name="Id">Stable identifier, used to key per-parameter settings.</param>
/// <param name="Name">Human-readable name.</param>
/// <param name="Symbol">Compact symbol for narrow displays, such as tabular result columns.</param>
/// <param name="Unit">The physical unit of the parameter.</param>
public sealed record FittingParameterDefinition(string Id, string Name, string Symbol, ParameterUnit Unit);
