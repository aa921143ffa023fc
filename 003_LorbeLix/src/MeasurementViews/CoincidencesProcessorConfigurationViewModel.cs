/*
 * View model for a processor configuration whose channels are kept in a multilist of sublists. It
 * mirrors the sublists into Sublists on the UI thread and offers a command that adds a sublist. A
 * channel is removed from whichever sublist holds it. The subscription and command are disposed
 * through _cleanup before the base class is disposed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.MeasurementViews;

public sealed class CoincidencesProcessorConfigurationViewModel : ProcessorConfigurationViewModel
{
    public readonly ReadOnlyObservableCollection<MeasurementChannelSublist> Sublists;
    public ReactiveCommand<Unit, Unit> AddChannelGroupCommand { get; }
    private readonly MeasurementChannelMultilist _channelMultilist;
    private readonly CompositeDisposable _cleanup = new();

    public CoincidencesProcessorConfigurationViewModel(IProcessor processor) : base(processor)
    {
        // Throws InvalidCastException if Configuration is not a ConfigurationBase or its Channels
        // are not a MeasurementChannelMultilist.
        _channelMultilist = (MeasurementChannelMultilist)((ConfigurationBase)Configuration).Channels;
        _channelMultilist.SublistsConnect()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out Sublists)
            .Subscribe()
            .DisposeWith(_cleanup);
        AddChannelGroupCommand = ReactiveCommand.Create(AddChannelGroup).DisposeWith(_cleanup);
    }

    public override void Dispose()
    {
        _cleanup.Dispose();
        base.Dispose();
    }

    protected override void RemoveChannelFromMeasurement(MeasurementChannel channel)
    {
        MeasurementChannelList? reservoirOfChannel = null;
        var totalCount = 0;
        foreach (var sublist in _channelMultilist.Sublists)
        {
            // Compares with ==, so a channel listed twice in one sublist counts twice.
            var sublistCount = sublist.List.Count(ch => ch == channel);
            if (sublistCount > 0)
            {
                // Keeps the last sublist that had a match. When the total is 1, this is the only
                // sublist holding the channel.
                reservoirOfChannel = sublist;
            }

            totalCount += sublistCount;
        }

        // if channel is not owned by multilist, the totalCount count is 0, so it will fail here
        Checker.ShouldBe(totalCount == 1);
        // Removes the channel from the sublist found in the loop. If no sublist held it, the
        // null-conditional skips the call.
        reservoirOfChannel?.RemoveChannel(channel);
    }

    private void AddChannelGroup()
    {
        _channelMultilist.AddSublist();
    }
}
