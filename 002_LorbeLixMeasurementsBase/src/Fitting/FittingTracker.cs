/*
 * Turns a channel list's fitting configuration and its data into a fit, and remembers one state
 * per channel list under a single lock. Fit looks up the model and discards the remembered state
 * when it no longer fits like the configuration. It then calls FitOn, which slices and thins the
 * data, picks start values, runs the model and builds the next state. A converged result seeds the
 * next refit, and a fit that exhausts its iterations waits out a cooldown before it is tried
 * again.
 */
namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// The measurement's one place that turns a <see cref="FittingConfiguration"/> and a measurement's
/// data into a <see cref="MeasurementFit"/>: caching the fit per channel list and warm-starting
/// each refit from the previous converged result.
/// </summary>
/// <param name="models">The fitting models.</param>
/// <param name="time">The clock, for deciding when to fit again.</param>
public sealed class FittingTracker(FittingModels models, TimeProvider time)
{
    private const int _maxFitPointCount = 512;

    private static readonly TimeSpan _hopelessFitCooldown = TimeSpan.FromSeconds(1);

    private readonly FittingModels _models = models;

    private readonly TimeProvider _time = time;

    /// <summary>
    /// Guards _states, and the whole fit runs while it is held.
    /// </summary>
    private readonly Lock _lock = new();

    private readonly Dictionary<MeasurementChannelList, FitState> _states = [];

    /// <summary>
    /// Forgets every remembered fit.
    /// </summary>
    public void Invalidate()
    {
        using (_lock.EnterScope())
        {
            _states.Clear();
        }
    }

    /// <summary>
    /// The fit of <paramref name="data"/> over the window that <paramref name="group"/> asks for,
    /// or <see langword="null"/> if that window has no fit.
    /// </summary>
    /// <param name="group">The channel list the data was measured on.</param>
    /// <param name="data">The data to fit.</param>
    /// <returns>The fit, or <see langword="null"/>.</returns>
    public MeasurementFit? Fit(MeasurementChannelList group, IFitData data)
    {
        using (_lock.EnterScope())
        {
            FittingConfiguration? configuration = group.Fitting;

            if (configuration is null || _models.Find(configuration.ModelId) is not { } model)
            {
                // Dropping the state means that if this model is chosen again later, fitting
                // starts from fresh estimates.
                _states.Remove(group);

                return null;
            }

            FitState? previous = _states.GetValueOrDefault(group);

            // A previous fit of a different configuration is no use as a starting point.
            if (previous is not null && !configuration.FitsLike(previous.Configuration))
            {
                previous = null;
            }

            FitState state = FitOn(model, configuration, data, previous);
            // The state is stored even when FitOn returned the remembered one, so the cooldown
            // still counts from its original timestamp.
            _states[group] = state;

            return state.LastFit;
        }
    }

    private FitState FitOn(
        IFittingModel model,
        FittingConfiguration configuration,
        IFitData data,
        FitState? previous)
    {
        // A fit that ran out of iterations is not tried again until the cooldown has passed.
        if (previous?.HopelessSince is { } since && _time.GetElapsedTime(since) < _hopelessFitCooldown)
        {
            // The remembered fit is returned unchanged. Its configuration may differ from the
            // current one in pin flags, because FitsLike ignores them.
            return previous;
        }

        XyData slice = data.Slice(configuration.FitStart, configuration.FitEnd);
        XyData curve = slice.Decimate(_maxFitPointCount);

        // For example, with three parameters, a window of three points or fewer gives an empty
        // fit.
        if (curve.Count <= model.Parameters.Count)
        {
            // A window with fewer points than parameters has no least-squares fit and would
            // throw inside the model; answer with an empty fit over the data's bounds instead.
            var empty = new MeasurementFit(configuration, null, null, null, data.Bounds);

            // This state has no warm start and no start values, so the next call estimates again.
            return new FitState(configuration, null, null, empty, null);
        }

        // A refit starts from the previous converged result and keeps the original estimate.
        IReadOnlyList<StartParameter>? warmStart = previous?.WarmStart;

        // The ! is sound because warmStart can only be non-null when previous is.
        IReadOnlyList<StartParameter>? start = warmStart is null
            ? model.GetStartParameters(curve, configuration)
            : previous!.StartParameters;

        IReadOnlyList<StartParameter>? initial = warmStart ?? start;

        // The model may give no start values, and in that case no fit is attempted.
        FitResult? result = initial is null ? null : model.FitCurve(curve, configuration, initial);

        FitResult? converged = result is { Converged: true } ? result : null;

        SciChart.Charting.Model.DataSeries.IDataSeries? curveData = converged is null
            ? null
            : new SciChart.Charting.Model.DataSeries.XyDataSeries<double, double>(curve.X, converged.FittedValues.ToArray());

        // Only a converged fit yields a warm start. After a failed refit, WarmStart is null, so
        // the next call returns to the model's own estimate.
        StartParameter[]? nextWarmStart = converged?.Parameters
            .Select(p => new StartParameter(p.Id, p.Value))
            .ToArray();

        MeasurementFit fit = new(configuration, start, result, curveData, data.Bounds);

        // The timestamp is set only when the fit exhausted its iterations, and it is what the
        // cooldown check at the top compares against.
        return new FitState(
            configuration,
            nextWarmStart,
            start,
            fit,
            result is { ExhaustedIterations: true } ? _time.GetTimestamp() : null);
    }

    private sealed record FitState(
        FittingConfiguration Configuration,
        IReadOnlyList<StartParameter>? WarmStart,
        IReadOnlyList<StartParameter>? StartParameters,
        MeasurementFit LastFit,
        long? HopelessSince);
}
