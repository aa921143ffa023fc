/*
 * Turns the measurement pool into a single keyed stream of tiles, one for each pinned fit
 * parameter. Each measurement gets a MeasurementPins, which keeps one GroupPins for each of its
 * channel groups. Each GroupPins watches its group's Fitting and holds the current Pin records.
 * The nested lists are flattened, moved to the main thread, turned into tiles and keyed by their
 * Key. When a measurement, group or pin goes away, DisposeMany disposes the matching helper or
 * tile, which ends its subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Primitives;

namespace LorbeLix.DashboardViews;

public sealed class FittedParameterSource : IDashboardSource
{
    private MeasurementPool _pool;
    private FittingModels _models;

    public FittedParameterSource(MeasurementPool pool, FittingModels models)
    {
        _pool = pool;
        _models = models;
    }

    /// <summary>
    /// Because ObserveOn comes before Transform(CreateTile), tiles are built and start their
    /// subscriptions on the main thread, while the helper objects upstream run on the thread that
    /// reports the change.
    /// </summary>
    public IObservable<IChangeSet<DashboardTileViewModel, DashboardTileKey>> Connect() =>
        _pool.Connect()
             // A pin travels with the group, so the measurement level only collects the pins of its groups.
             .Transform(measurement => new MeasurementPins(measurement, _models))
             .DisposeMany()
             .TransformMany(measurementPins => measurementPins.Groups)
             .TransformMany(groupPins => groupPins.Pins)
             .ObserveOn(RxSchedulers.MainThreadScheduler)
             .Transform(CreateTile)
             .DisposeMany()
             .AddKey(tile => tile.Key);

    /// <summary>
    /// The unit is recomputed each time YUnit emits, including its current value at subscription.
    /// Each time, it is combined with XUnit as read at that moment.
    /// </summary>
    private static DashboardTileViewModel CreateTile(Pin pin)
    {
        var configuration = pin.Measurement.Configuration;
        var displayUnit = configuration.WhenAnyValue(c => c.YUnit)
                                       .Select(yUnit => pin.Definition.Unit.Resolve(configuration.XUnit, yUnit));
        return new FittedParameterTileViewModel(pin.Measurement, pin.Group, pin.Definition, displayUnit);
    }

    /// <summary>
    /// As a record, a Pin equals another with equal members, so EditDiff keeps unchanged pins and
    /// their tiles when the pin list is resolved again.
    /// </summary>
    private sealed record Pin(
        IMeasurement Measurement,
        MeasurementChannelList Group,
        FittingParameterDefinition Definition);

    /// <summary>
    /// AsObservableList subscribes at construction and tracks ChannelGroups as groups come and go.
    /// Disposing Groups ends that subscription, and DisposeMany then disposes every GroupPins it
    /// still holds.
    /// </summary>
    private sealed class MeasurementPins : IDisposable
    {
        public IObservableList<GroupPins> Groups { get; }

        public MeasurementPins(IMeasurement measurement, FittingModels models) =>
            Groups = measurement.Configuration.ChannelGroups.Connect()
                                .Transform(group => new GroupPins(measurement, group, models))
                                .DisposeMany()
                                .AsObservableList();

        public void Dispose() => Groups.Dispose();
    }

    private sealed class GroupPins : IDisposable
    {
        public IObservableList<Pin> Pins => _pins;

        private readonly SourceList<Pin> _pins = new();

        private readonly IDisposable _subscription;

        public GroupPins(
            IMeasurement measurement,
            MeasurementChannelList group,
            FittingModels models)
        {
            // WhenAnyValue emits the current Fitting at once, so the pins are filled during
            // construction. Only assigning a new Fitting to the group causes the whole list to be
            // resolved and diffed again.
            _subscription = group.WhenAnyValue(g => g.Fitting)
                                 .Select(fitting => Resolve(measurement, group, fitting, models))
                                 .Subscribe(pins => _pins.EditDiff(pins));
        }

        private static List<Pin> Resolve(
            IMeasurement measurement,
            MeasurementChannelList group,
            FittingConfiguration? fitting,
            FittingModels models)
        {
            // With no fitting, or a model id that Find cannot resolve, the list is empty, and
            // EditDiff then removes every earlier pin together with its tile.
            if (fitting is null || models.Find(fitting.ModelId) is not { } model)
                return [];

            return model.Parameters.Where(definition => fitting.IsPinned(definition.Id))
                        .Select(definition => new Pin(measurement, group, definition))
                        .ToList();
        }

        /// <summary>
        /// The subscription is stopped first, so no late Fitting change can edit _pins after it has
        /// been disposed.
        /// </summary>
        public void Dispose()
        {
            _subscription.Dispose();
            _pins.Dispose();
        }
    }
}
