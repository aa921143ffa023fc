/*
 * Presents a channel mask for editing. It mirrors the measurement channel list as selectable items
 * on the main thread, writes the selected items back into the mask as bits, and reports a
 * validation message when there are no channels or no selected bits. Subscriptions are gathered in
 * one composite that Dispose tears down, together with the property-changed handler.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using LorbeLix.Measurements;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Binding;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Channels;
using ReactiveUI;

namespace LorbeLix.MeasurementViews;

public sealed class ChannelMaskViewModel : NotifierPropertyChanged, IDisposable
{
    private readonly ChannelMask _channelMask;

    public string ImplicitName => _channelMask.ImplicitName;

    public string ExplicitName
    {
        get => _channelMask.ExplicitName;
        set => _channelMask.ExplicitName = value;
    }

    public ReadOnlyObservableCollection<SelectableMeasurementChannel> Channels { get; }

    private readonly CompositeDisposable _cleanup = [];

    public ChannelMaskViewModel(ChannelMask channelMask, MeasurementChannelList channelList)
    {
        _channelMask = channelMask;

        // This flag starts true only when the list is empty. In that case every added channel is
        // selected. Otherwise the items in the first change set are left unselected, and the flag
        // turns true only after that set has passed OnItemAdded.
        var channelsInitialized = channelList.Channels.Items.Count == 0;

        channelList.Channels.Connect()
                   .ObserveOn(RxSchedulers.MainThreadScheduler)
                   .Transform(channel => new SelectableMeasurementChannel(channel, channelList, channelMask))
                   .OnItemAdded(ch =>
                   {
                       if (channelsInitialized) ch.IsSelected = true;
                   })
                   .Do(_ => channelsInitialized = true)
                   .Bind(out var channels)
                   .Subscribe()
                   .DisposeWith(_cleanup);

        Channels = channels;

        // Any IsSelected change rebuilds the whole mask from the current selections.
        channels.ToObservableChangeSet()
                .WhenValueChanged(channel => channel.IsSelected)
                .Subscribe(_ => _channelMask.Mask = SelectableChannelsToMask())
                .DisposeWith(_cleanup);

        channelList.Channels
                   .CountChanged
                   .StartWith(0)
                   .ObserveOn(RxSchedulers.MainThreadScheduler)
                   .Subscribe(count => ValidateSelections(count, _channelMask.Mask))
                   .DisposeWith(_cleanup);

        _channelMask
            .WhenValueChanged(x => x.Mask)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(mask => ValidateSelections(channels.Count, mask))
            .DisposeWith(_cleanup);

        _channelMask.PropertyChanged += HandleChannelMaskPropertyChanged;
    }

    private string? channelSelectionError;
    public string? ChannelSelectionError
    {
        get => channelSelectionError;
        private set => NotifyPropertyChanged(ref channelSelectionError, value);
    }

    private bool hasChannelSelectionError;
    public bool HasChannelSelectionError
    {
        get => hasChannelSelectionError;
        private set => NotifyPropertyChanged(ref hasChannelSelectionError, value);
    }

    /// <summary>
    /// An empty list takes priority over an empty mask. For example, count 3 with mask 0 gives the
    /// selection message, and count 0 gives the add message whatever the mask is.
    /// </summary>
    private void ValidateSelections(int channelsCount, uint mask)
    {
        if (channelsCount == 0) ChannelSelectionError = "At least one channel must be added.";
        else if (mask == 0u) ChannelSelectionError = "At least one channel must be selected.";
        else ChannelSelectionError = null;

        HasChannelSelectionError = ChannelSelectionError is not null;
    }

    public void Dispose()
    {
        _cleanup.Dispose();

        _channelMask.PropertyChanged -= HandleChannelMaskPropertyChanged;
    }

    private void HandleChannelMaskPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Only the name changes are forwarded here. Mask changes reach validation through the
            // WhenValueChanged subscription.
            case nameof(ImplicitName):
            case nameof(ExplicitName):
                NotifyPropertyChanged(e.PropertyName);

                break;
        }
    }

    /// <summary>
    /// Bit i follows position i in Channels. For example, items 0 and 2 selected gives 0b101, which
    /// is 5.
    /// </summary>
    private uint SelectableChannelsToMask()
    {
        uint mask = 0;
        for (var i = 0; i < Channels.Count; i++)
            if (Channels[i].IsSelected) mask |= 1u << i;

        return mask;
    }
}
