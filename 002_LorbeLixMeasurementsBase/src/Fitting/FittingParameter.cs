using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// What a user did to one fitting parameter: pin it to a value, fix it as a constant, or nothing.
/// A parameter with neither is fitted freely.
/// </summary>
/// <param name="Id">The parameter being refined.</param>
/// <param name="StartValue">The value, or <see langword="null"/> if only fixed without a value.</param>
/// <param name="IsFixed">True if treated as a constant during fitting.</param>
/// <param name="IsPinned">True if set explicitly by the user.</param>
public sealed record FittingParameter(
    string Id,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? StartValue = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsFixed = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsPinned = false);
