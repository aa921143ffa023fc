/*
 * Immutable record pairing a string Id with a double Value, compared by value.
 */
namespace LorbeLix.Measurements.Base.Fitting;

public record StartParameter(string Id, double Value);
