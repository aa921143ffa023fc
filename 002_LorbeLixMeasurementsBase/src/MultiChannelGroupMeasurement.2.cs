/*
 * Builds one backend measurement per configured channel group, and keeps per-group name and
 * hide-peak-at-T0 lists in step with those groups through reactive subscriptions. Each call to
 * InstantiateBackendMeasurement drops the previous subscriptions, takes a snapshot of the groups,
 * subscribes to them, and then asks the subclass for one backend per group. All subscriptions
 * share one CompositeDisposable, which is disposed together with the measurement.
 */
using System.Reactive.Disposables;
using ElriVik.TimeTagger;
using System;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Collections.Generic;
using ReactiveUI;

namespace LorbeLix.Measurements.Base;

public abstract class MultiChannelGroupMeasurement<TConfiguration, TBackendMeasurement>
    : Measurement<TConfiguration, TBackendMeasurement>
    where TConfiguration : Configuration
    where TBackendMeasurement : IteratorBase
{
    private readonly CompositeDisposable _measurementDisposable = new();

    protected IReadOnlyList<string> MeasurementNames { get; private set; } = [];
    protected IReadOnlyList<bool> HidePeakAtT0 { get; private set; } = [];

    protected abstract TBackendMeasurement InstantiateSingleBackendMeasurement(
        MeasurementChannelList channelGroup);

    public override void Dispose()
    {
        _measurementDisposable.Dispose();
        base.Dispose();
    }

    protected override void InstantiateBackendMeasurement()
    {
        // Clear disposes the earlier subscriptions but keeps the container usable. Without it, the
        // groups from a previous instantiation would keep overwriting MeasurementNames and
        // HidePeakAtT0.
        _measurementDisposable.Clear();

        var backendMeasurementList = new List<TBackendMeasurement>();
        // A single array snapshot feeds the subscriptions and the backend loop, so index i of
        // MeasurementNames, HidePeakAtT0 and BackendMeasurements refers to the same group.
        var channelGroups = Configuration.ChannelGroups.Items.ToArray();

        ObserveGroupNames(channelGroups)
            .DisposeWith(_measurementDisposable);

        if (Configuration.ChannelOptions.CanHidePeakAtT0)
        {
            ObserveHidePeakAtT0(channelGroups)
                .DisposeWith(_measurementDisposable);
        }
        else
        {
            // Resetting here stops a list from an earlier instantiation from surviving when the
            // current options cannot hide the peak.
            HidePeakAtT0 = [];
        }
        
        foreach (var channelGroup in channelGroups)
        {
            backendMeasurementList.Add(InstantiateSingleBackendMeasurement(channelGroup));
        }

        BackendMeasurements = backendMeasurementList;
    }

    /// <summary>
    /// Applies here if the TBackendMeasurement contains groups by design.
    /// </summary>
    private IDisposable ObserveHidePeakAtT0(MeasurementChannelList[] channelGroups) =>
        channelGroups
            .Select(group => group.IsHidePeakAtT0Applicable switch
            {
                true => group.WhenAnyValue(x => x.HidePeakAtT0),
                false => Observable.Return(false)
            })
            .CombineLatest()
            .Select(x => x.ToArray())
            .Subscribe(values =>
            {
                // CombineLatest emits only after every group has produced a value. WhenAnyValue
                // supplies the current value on subscription, so the array fills right away and is
                // replaced whenever any group toggles.
                HidePeakAtT0 = values;
            });

    private IDisposable ObserveGroupNames(MeasurementChannelList[] channelGroups) =>
        channelGroups
            .Select(group => group.WhenAnyValue(x => x.Name))
            .CombineLatest()
            .Select(x => x.ToArray())
            .Subscribe(names =>
            {
                // The whole array is replaced on each change to any group name, so readers always
                // see a complete, index-aligned snapshot.
                MeasurementNames = names;
            });
}
