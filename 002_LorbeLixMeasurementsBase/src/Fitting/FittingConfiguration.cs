/*
 * Holds a user's fitting choice as an immutable record and derives edited copies of it. The With
 * methods return changed copies, clamping the window to the data and keeping at most one
 * refinement per parameter id. Two kinds of sameness exist side by side. Equals and GetHashCode
 * compare exactly, including parameter order and pin flags. FitsLike compares only what changes
 * the fitted curve, and that decides whether an earlier fit can seed a new one.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// The complete user intent about fitting a graph: which <see cref="IFittingModel"/> to fit
/// and how the user has refined the starting parameters.
/// Immutable and content-equal. An empty
/// <see cref="Parameters"/> means "fit with the model's defaults".
/// </summary>
public sealed record FittingConfiguration : IEquatable<FittingConfiguration>
{
    /// <summary>
    /// Gets the id of the fitted <see cref="IFittingModel"/>.
    /// </summary>
    public required string ModelId { get; init; }

    /// <summary>
    /// Gets the time where fitting begins.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FitStart { get; init; }

    /// <summary>
    /// Gets the time where fitting ends.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FitEnd { get; init; }

    /// <summary>
    /// Gets the per-parameter refinements.
    /// </summary>
    public ImmutableArray<FittingParameter> Parameters { get; init; } = ImmutableArray<FittingParameter>.Empty;

    /// <summary>
    /// Looks up a parameter's refinement.
    /// </summary>
    /// <param name="id">The parameter id.</param>
    /// <returns>The refinement, or <see langword="null"/> if there is none.</returns>
    public FittingParameter? GetParameter(string id)
    {
        // The search is linear and the first match wins, but WithParameter never leaves two
        // refinements with the same id.
        return Parameters.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Per-parameter convenience: is this parameter fixed (treated as a constant)?
    /// </summary>
    /// <param name="id">The parameter being queried.</param>
    /// <returns>True if fixed.</returns>
    public bool IsFixed(string id)
    {
        FittingParameter? p = GetParameter(id);
        // A fixed flag counts only when there is a value to hold the parameter at, so a refinement
        // with IsFixed true and no StartValue reports false.
        return p is { IsFixed: true, StartValue: not null } == true;
    }

    /// <summary>
    /// Per-parameter convenience: was this parameter set explicitly by the user?
    /// </summary>
    /// <param name="id">The parameter being queried.</param>
    /// <returns>True if pinned.</returns>
    public bool IsPinned(string id)
    {
        FittingParameter? p = GetParameter(id);
        // A missing refinement gives null, which GetValueOrDefault turns into false.
        return (p?.IsPinned).GetValueOrDefault();
    }

    /// <summary>
    /// True when the two configurations are the same fit as far as the curve is concerned:
    /// same model, same window, and the same fitted parameters. Whether a parameter is pinned
    /// does not matter, and parameters without any refinement are ignored, hence this differs
    /// from plain equality.
    /// </summary>
    /// <param name="other">The configuration to compare against.</param>
    /// <returns>True if both produce the same fit.</returns>
    public bool FitsLike(FittingConfiguration other)
    {
        // Order is ignored because parameters are compared as sets. For example, [tau pinned at 2,
        // bare A] fits like [tau at 2]: clearing the pin makes the two tau entries equal, and the
        // bare A entry is dropped.
        return ReferenceEquals(this, other)
            || (ModelId == other.ModelId
                && FitStart.Equals(other.FitStart)
                && FitEnd.Equals(other.FitEnd)
                && FitParameters().ToHashSet().SetEquals(other.FitParameters()));
    }

    private IEnumerable<FittingParameter> FitParameters()
    {
        // Clearing IsPinned first makes a pinned-only refinement equal to the bare record for its
        // id. The Where then drops it, along with every entry that has no value and no fixed flag.
        return Parameters.Select(parameter => parameter with { IsPinned = false })
            .Where(parameter => parameter != new FittingParameter(parameter.Id));
    }

    /// <summary>
    /// Replaces one parameter's refinement.
    /// </summary>
    /// <param name="parameter">The new refinement.</param>
    /// <returns>The new configuration.</returns>
    public FittingConfiguration WithParameter(FittingParameter parameter)
    {
        var parameters = new List<FittingParameter>();
        // Removing any earlier entry for this id keeps ids unique. The replaced parameter moves to
        // the end, which changes Equals but not FitsLike.
        parameters.AddRange(Parameters.Where(p => p.Id != parameter.Id));
        parameters.Add(parameter);
        // The array is created here and referenced nowhere else, so wrapping it without a copy
        // keeps the configuration immutable.
        return this with { Parameters = ImmutableCollectionsMarshal.AsImmutableArray(parameters.ToArray()) };
    }

    /// <summary>
    /// Moves the start of the fitting window, keeping it inside the data. A start at or before the
    /// beginning of the data removes the bound. Without a start or without data, the value is
    /// stored unchanged.
    /// </summary>
    /// <param name="start">The requested start.</param>
    /// <param name="data">The data the window refers to. Needed to keep the window inside the data.</param>
    /// <returns>The new configuration.</returns>
    public FittingConfiguration WithFitStart(double? start, DataInterval? data)
    {
        if (start is not { } requested || data is not { } interval)
        {
            return this with { FitStart = start };
        }

        // With data from 0 to 10, a start of -1 or 0 becomes null, meaning no bound. A start of 4
        // stays 4, and 15 is clamped to 10.
        return this with { FitStart = requested <= interval.Min ? null : Math.Min(start.Value, interval.Max) };
    }

    /// <summary>
    /// Moves the end of the fitting window, keeping it inside the data. An end at or after the
    /// end of the data removes the bound. Without an end or without data, the value is
    /// stored unchanged.
    /// </summary>
    /// <param name="end">The requested end.</param>
    /// <param name="data">The data the window refers to. Needed to keep the window inside the data.</param>
    /// <returns>The new configuration.</returns>
    public FittingConfiguration WithFitEnd(double? end, DataInterval? data)
    {
        if (end is not { } requested || data is not { } interval)
        {
            return this with { FitEnd = end };
        }

        // With data from 0 to 10, an end of 10 or 12 becomes null. An end of 4 stays 4, and -3 is
        // raised to 0.
        return this with { FitEnd = requested >= interval.Max ? null : Math.Max(end.Value, interval.Min) };
    }

    /// <inheritdoc />
    public bool Equals(FittingConfiguration? other)
    {
        // Unlike FitsLike, this comparison includes parameter order and IsPinned, because
        // SequenceEqual compares the records element by element.
        return other is not null
            && ModelId == other.ModelId
            && FitStart.Equals(other.FitStart)
            && FitEnd.Equals(other.FitEnd)
            && Parameters.SequenceEqual(other.Parameters);
    }

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(ModelId, FitStart, FitEnd, Parameters.Length);

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("FittingConfiguration");
        builder.Append(" { ");

        // PrintMembers writes the record's properties and returns whether it wrote any, so the
        // separating space appears only when there are members to show.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }
}
