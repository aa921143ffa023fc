/*
 * Keeps the live measurements in an observable DynamicData list that others can subscribe to
 * through Connect. Every measurement that leaves the list is disposed by a subscription set up in
 * the constructor. The true flag makes the same disposal happen for items still held when that
 * subscription ends, which disposing the pool causes. Add keeps ids distinct.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using DynamicData;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public class MeasurementPool : NotifierPropertyChanged, IDisposable
{
    public SourceList<IMeasurement> List { get; }

    public IObservable<IChangeSet<IMeasurement>> Connect() =>
        List.Connect();
        
    public int Count => List.Count;

    public MeasurementPool()
    {
        List = new SourceList<IMeasurement>().DisposeWith(_cleanup);

        List.Connect()
            .OnItemRemoved(m => m?.Dispose(), true)
            .Subscribe()
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Throws InvalidOperationException from First when no measurement has the id.
    /// </summary>
    public IMeasurement Get(string id) => List.Items.First(ch => ch.Configuration.Id == id);

    public IMeasurement? Get(Configuration config) => List.Items.FirstOrDefault(ch => ch.Configuration == config);

    public void Add(IMeasurement item)
    {
        // A duplicate Id is not added; only an error is logged, and the caller gets no signal.
        if (List.Items.All(m => m.Configuration.Id != item.Configuration.Id))
        {
            List.Add(item);
        }
        else
        {
            Context.Logger.LogError("Measurement with similar Id already exists!");
        }
    }

    public bool Remove(IMeasurement item) => List.Remove(item);

    public bool Contains(IMeasurement item) => List.Items.Contains(item);

    /// <summary>
    /// Asks each channel group of each measurement to drop its references; the pool itself keeps
    /// every measurement.
    /// </summary>
    public void RemoveReferencesToChannel(IChannelSource channel)
    {
        foreach (var measurement in List.Items)
            foreach (var channelGroup in measurement.Configuration.ChannelGroups.Items)
                channelGroup.RemoveReferencesToChannel(channel);
    }
    
    public void RemoveReferencesToHead(IProcessor processor, int headIndex)
    {
        foreach (var measurement in List.Items)
            foreach (var channelGroup in measurement.Configuration.ChannelGroups.Items)
                channelGroup.RemoveReferencesToHead(processor, headIndex);
    }

    /// <summary>
    /// Declared below the constructor but initialised before it runs, since field initialisers
    /// precede the constructor body.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();

    public new void Dispose() => _cleanup.Dispose();
}
