/*
 * Base for measurements that run one backend iterator per channel group of the configuration.
 * InstantiateBackendMeasurement snapshots the groups and creates one backend per group, in group
 * order, through the abstract factory. It also subscribes to each group's name and hide-peak flag,
 * so MeasurementNames and HidePeakAtT0 stay aligned by index with ChannelGroupsAtStart and
 * BackendMeasurements. GetTimestamps merges the groups' x-axes into one.
 */
using ReactiveUI;
using ElriVik.TimeTagger;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace LorbeLix.Measurements.Base;

public abstract class MultiChannelGroupMeasurement<TConfiguration, TBackendMeasurement> : Measurement<TConfiguration, TBackendMeasurement>
    where TConfiguration : Configuration
    where TBackendMeasurement : IteratorBase
{
    /// <summary>
    /// Holds the subscriptions of the current run, and is cleared on each instantiation so that
    /// subscriptions to earlier groups end.
    /// </summary>
    private readonly CompositeDisposable _measurementDisposable = new();
    protected abstract TBackendMeasurement InstantiateSingleBackendMeasurement(MeasurementChannelList channelGroup);

    protected IReadOnlyList<MeasurementChannelList> ChannelGroupsAtStart { get; private set; } = [];
    protected IReadOnlyList<string> MeasurementNames { get; private set; } = [];
    protected IReadOnlyList<bool> HidePeakAtT0 { get; private set; } = [];

    public override void Dispose()
    {
        _measurementDisposable.Dispose();
        base.Dispose();
    }


    protected override void InstantiateBackendMeasurement()
    {
        _measurementDisposable.Clear();
        var backendMeasurementList = new List<TBackendMeasurement>();
        // A snapshot, so groups added or removed later don't shift indices during this run.
        var channelGroups = Configuration.ChannelGroups.Items.ToArray();
        ObserveGroupNames(channelGroups).DisposeWith(_measurementDisposable);
        if (Configuration.ChannelOptions.CanHidePeakAtT0)
        {
            ObserveHidePeakAtT0(channelGroups).DisposeWith(_measurementDisposable);
        }
        else
        {
            // Consumers must accept an empty list when hiding is not supported.
            HidePeakAtT0 = [];
        }
        for (var i = 0; i < channelGroups.Length; i++)
        {
            backendMeasurementList.Add(InstantiateSingleBackendMeasurement(channelGroups[i]));
        }

        BackendMeasurements = backendMeasurementList;
        ChannelGroupsAtStart = channelGroups;
    }

    /// <summary>
    /// Every backend must report the same x-axis. The first axis is kept and scaled by 1e-12, so
    /// 2500 becomes 2.5e-9, and any differing axis throws. With no backend measurements, both
    /// returned arrays are null.
    /// </summary>
    protected (long[] xData, double[] xTimestamps) GetTimestamps(Func<TBackendMeasurement, long[]> getIndex)
    {
        long[]? xData = null;
        double[]? xTimestamps = null;
        foreach (var currentIterator in BackendMeasurements)
        {
            var currentXData = getIndex(currentIterator);
            if (xData is null)
            {
                xData = currentXData;
                xTimestamps = Array.ConvertAll(xData, static x => x * 1e-12);
            }
            else if (!currentXData.SequenceEqual(xData))
            {
                throw new InvalidOperationException("Got unequal timestamps for " + GetType().Name + ".");
            }
        }

        return (xData!, xTimestamps!);
    }

    private IDisposable ObserveHidePeakAtT0(MeasurementChannelList[] channelGroups)
    {
        // Groups where hiding does not apply contribute a fixed false, which keeps positions
        // aligned. CombineLatest emits once every group has a value, and WhenAnyValue supplies one
        // on subscription.
        return channelGroups
            .Select(group =>
                group.IsHidePeakAtT0Applicable
                    ? group.WhenAnyValue(x => x.HidePeakAtT0)
                    : Observable.Return(false))
            .CombineLatest()
            .Select(x => x.ToArray())
            .Subscribe(values => HidePeakAtT0 = values);
    }

    private IDisposable ObserveGroupNames(MeasurementChannelList[] channelGroups)
    {
        return channelGroups
            .Select(group => group.WhenAnyValue(x => x.Name))
            .CombineLatest()
            .Select(x => x.ToArray())
            .Subscribe(names => MeasurementNames = names);
    }
}
