/*
 * Keeps a dashboard tile in step with one fitted parameter of one channel group. The constructor
 * wires every subscription, moves each onto the main-thread scheduler and ties it to Cleanup. The
 * measurement's current frame yields the group's fit, which is paired with the group's live
 * Fitting configuration and passed to Show. Show sets Value, HasValue and IsStale. Value and
 * HasValue are then combined with the latest unit to build ValueText. Unpin writes back a copy of
 * the group's Fitting in which this parameter is no longer pinned.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.MeasurementViews;
using LorbeLix.Primitives;

namespace LorbeLix.DashboardViews;

/// <summary>
/// A pinned value of a fitted parameter. Keyed per group and per parameter.
/// </summary>
public sealed class FittedParameterTileViewModel : DashboardTileViewModel
{
    /// <summary>
    /// Pairs the group Id with the parameter definition Id; Show matches result parameters against
    /// its ParameterId.
    /// </summary>
    private readonly FittedParameterKey _key;

    private string _groupName = "";
    private bool _hasSiblingGroups;
    /// <summary>
    /// Stays NaN until a converged fit supplies the parameter; display is gated by HasValue, not by
    /// this value.
    /// </summary>
    private double _value = double.NaN;

    public override FittedParameterKey Key => _key;

    /// <summary>The name of the channel group the parameter belongs to.</summary>
    public string GroupName
    {
        get => _groupName;
        private set => this.RaiseAndSetIfChanged(ref _groupName, value);
    }

    /// <summary>True when the measurement has more than one channel group.</summary>
    public bool HasSiblingGroups
    {
        get => _hasSiblingGroups;
        private set => this.RaiseAndSetIfChanged(ref _hasSiblingGroups, value);
    }

    public double Value
    {
        get => _value;
        private set => this.RaiseAndSetIfChanged(ref _value, value);
    }

    public override ReactiveCommand<Unit, Unit> Unpin { get; }

    public FittedParameterTileViewModel(
        IMeasurement measurement,
        MeasurementChannelList group,
        FittingParameterDefinition definition,
        IObservable<UnitOfMeasure> units)
    {
        _key = new FittedParameterKey(group.Id, definition.Id);
        Title = definition.Name;
        Section = measurement.Configuration.Name;

        // Read once here so the flag is right before any CountChanged notification arrives.
        HasSiblingGroups = measurement.Configuration.ChannelGroups.Count > 1;

        measurement
            .Configuration
            .WhenAnyValue(c => c.Name)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(name => Section = name)
            .DisposeWith(Cleanup);

        group
            .WhenAnyValue(g => g.Name)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(name => GroupName = name)
            .DisposeWith(Cleanup);

        measurement
            .Configuration
            .ChannelGroups
            .CountChanged
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(count => HasSiblingGroups = count > 1)
            .DisposeWith(Cleanup);

        // CombineLatest waits until both the frame-derived fit and the group's Fitting have
        // produced a value; after that, every new frame or Fitting change calls Show again.
        measurement
            .WhenAnyValue(m => m.CurrentData)
            .Select(frame => frame?.GetFit(group.Id))
            .CombineLatest(
                group.WhenAnyValue(g => g.Fitting))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(shown => Show(shown.Item1, shown.Item2))
            .DisposeWith(Cleanup);

        // ValueText stays empty until units has emitted at least once; with HasValue true, a Value
        // of 2.5 is formatted with "F2" in the latest unit.
        this.WhenAnyValue(
                x => x.Value,
                x => x.HasValue)
            .CombineLatest(
                units,
                (shown, unit) => shown.Item2
                    ? FittingParameterViewModel.FormatValue(shown.Item1, unit, "F2")
                    : "")
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(text => ValueText = text)
            .DisposeWith(Cleanup);

        // Does nothing when the group has no Fitting or the Fitting lacks this parameter;
        // otherwise only IsPinned changes, through a record copy.
        Unpin = ReactiveCommand
            .Create(() =>
            {
                var fitting = group.Fitting;
                var parameter = fitting?.GetParameter(definition.Id);
                if (fitting is not null && parameter is not null)
                {
                    group.Fitting = fitting.WithParameter(parameter with { IsPinned = false });
                }
            })
            .DisposeWith(Cleanup);
    }

    /// <summary>
    /// Shows the value from <paramref name="fit"/>, provided its configuration still matches
    /// the group's <c>Fitting</c>.
    /// </summary>
    private void Show(MeasurementFit? fit, FittingConfiguration? fitting)
    {
        // A fit computed under a configuration that no longer matches, as judged by FitsLike, is
        // ignored, and Value and IsStale stay as they were; a null fit is let through.
        if (fit is not null && fitting?.FitsLike(fit.Configuration) != true)
        {
            return;
        }

        // Non-converged results count as missing, just like a result that lacks the parameter.
        var found = fit?.Result is { Converged: true } result
            ? result.Parameters.FirstOrDefault(p => p.Id == Key.ParameterId)
            : null;

        // A stale tile keeps its last Value and HasValue. For example, 2.5 from a converged frame
        // stays on screen, marked stale, when the next frame fails to converge.
        IsStale = found is null;
        if (found is null)
        {
            return;
        }

        Value = found.Value;
        HasValue = true;
    }
}
