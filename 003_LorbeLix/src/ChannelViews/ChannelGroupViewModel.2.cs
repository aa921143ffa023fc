/*
 * Wraps a MeasurementChannelList for binding. It mirrors the list's names and peak-at-T0 flags
 * into properties on the main thread, projects its channels into ChannelMiniViewModel items, and
 * exposes a filtered, sorted list of channels that can be added. User edits flow back to the
 * model: HidePeakAtT0 at once, ExplicitName after 200 ms without changes, and picking
 * SelectedChannelToAdd adds that channel and then clears the pick. Deletion asks for a yes/no
 * answer and, on yes, only publishes the group on DeleteRequested for a subscriber to act on.
 * Every subscription, command and the subject are held in one CompositeDisposable, which Dispose
 * releases.
 */
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;

namespace LorbeLix.ChannelViews;

public sealed class ChannelGroupViewModel : ReactiveObject, IDisposable
{
    public string ChannelGroupTypeName { get; init; } = "channel group";

    private readonly IMessagingInteractions _messaging = Locator.Current.GetService<IMessagingInteractions>().NotNull();
    private readonly MeasurementChannelList _channelGroup;
    private readonly CompositeDisposable _cleanup = new();

    public ReadOnlyObservableCollection<ChannelMiniViewModel> Channels { get; }

    /// <summary>
    /// Carries confirmed delete requests out to subscribers; it is disposed with the other
    /// subscriptions.
    /// </summary>
    private readonly Subject<MeasurementChannelList> _deleteRequested = new();

    public ChannelGroupViewModel(MeasurementChannelList channelGroup, IObservable<IChangeSet<IChannel>> availableChannels)
    {
        _channelGroup = channelGroup;

        CanAddChannels = channelGroup.ChannelOptions.CanAddChannels;

        // These are one-way mirrors from the model into this object. WhenAnyValue emits the
        // current value on subscribe, so the properties also pick up their starting values here.
        _channelGroup.WhenAnyValue(x => x.ImplicitName).ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(name => ImplicitName = name).DisposeWith(_cleanup);
        _channelGroup.WhenAnyValue(x => x.ExplicitName).ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(name => ExplicitName = name).DisposeWith(_cleanup);
        _channelGroup.WhenAnyValue(x => x.IsHidePeakAtT0Applicable).ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(value => IsHidePeakAtT0Applicable = value).DisposeWith(_cleanup);
        _channelGroup.WhenAnyValue(x => x.HidePeakAtT0).ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(value => HidePeakAtT0 = value).DisposeWith(_cleanup);

        // Builds one ChannelMiniViewModel per model channel. DisposeMany disposes each one when
        // its channel is removed or when this pipeline is disposed.
        _channelGroup.Channels
            .Connect()
            .Transform(ch => new ChannelMiniViewModel(ch))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .DisposeMany()
            .Bind(out var channels)
            .Subscribe()
            .DisposeWith(_cleanup);
        Channels = channels;

        // Sort order: ChannelType descending, then named before unnamed (false sorts before true),
        // then number ascending. For example, among same-type channels 1 (no display name) and 3
        // (named "X"), channel 3 comes first.
        IComparer<IChannel> comparer = SortExpressionComparer<IChannel>.Descending(ch => ch.ChannelType)
            .ThenByAscending(c => string.IsNullOrWhiteSpace(c.DisplayName))
            .ThenByAscending(ch => ch.ChannelNumber);

        // When OnlyPhysicalChannels is set, only PhysicalChannel instances are offered. The option
        // is read as each change passes through the filter.
        availableChannels
            .Filter(ch => !_channelGroup.ChannelOptions.OnlyPhysicalChannels || ch is PhysicalChannel)
            .Sort(comparer)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out var availableChannelsReadOnly)
            .Subscribe()
            .DisposeWith(_cleanup);

        AvailableChannels = availableChannelsReadOnly;

        // Skip(1) drops the value WhenAnyValue emits on subscribe, so construction alone does not
        // write back to the model.
        this.WhenAnyValue(x => x.HidePeakAtT0)
            .Skip(1)
            .Subscribe(value => _channelGroup.HidePeakAtT0 = value)
            .DisposeWith(_cleanup);

        // Throttling means quick typing of "abc" writes only "abc", once 200 ms pass with no
        // further change.
        this.WhenAnyValue(x => x.ExplicitName)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(200), RxSchedulers.MainThreadScheduler)
            .Subscribe(value => _channelGroup.ExplicitName = value)
            .DisposeWith(_cleanup);

        // The channel is added first; the pick is then reset to null on the main thread, so the
        // same channel can be picked again. That null is dropped by WhereNotNull, and Skip(1)
        // drops the initial null.
        this.WhenAnyValue(x => x.SelectedChannelToAdd)
            .Skip(1)
            .WhereNotNull()
            .Do(channel => _channelGroup.AddChannel(channel))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => SelectedChannelToAdd = null)
            .DisposeWith(_cleanup);

        DeleteChannelGroupCommand = ReactiveCommand.CreateFromTask(ConfirmDeleteGroup).DisposeWith(_cleanup);
        RemoveChannelCommand = ReactiveCommand.Create<MeasurementChannel>(RemoveChannel).DisposeWith(_cleanup);

        _deleteRequested.DisposeWith(_cleanup);
    }

    public ReadOnlyObservableCollection<IChannel> AvailableChannels { get; }

    /// <summary>
    /// Read once at construction and not updated afterwards.
    /// </summary>
    public bool CanAddChannels { get; }

    private IChannel? _selectedChannelToAdd;
    public IChannel? SelectedChannelToAdd
    {
        get => _selectedChannelToAdd;
        set => this.RaiseAndSetIfChanged(ref _selectedChannelToAdd, value);
    }

    private bool _isDeletable;
    public bool IsDeletable
    {
        get => _isDeletable;
        set => this.RaiseAndSetIfChanged(ref _isDeletable, value);
    }

    private bool _isRenameable;
    public bool IsRenameable
    {
        get => _isRenameable;
        set => this.RaiseAndSetIfChanged(ref _isRenameable, value);
    }

    private string _implicitName = "";
    public string ImplicitName
    {
        get => _implicitName;
        private set => this.RaiseAndSetIfChanged(ref _implicitName, value);
    }

    private string _explicitName = "";
    public string ExplicitName
    {
        get => _explicitName;
        set => this.RaiseAndSetIfChanged(ref _explicitName, value);
    }

    private bool _isHidePeakAtT0Applicable;
    public bool IsHidePeakAtT0Applicable
    {
        get => _isHidePeakAtT0Applicable;
        private set => this.RaiseAndSetIfChanged(ref _isHidePeakAtT0Applicable, value);
    }

    private bool _hidePeakAtT0;
    public bool HidePeakAtT0
    {
        get => _hidePeakAtT0;
        set => this.RaiseAndSetIfChanged(ref _hidePeakAtT0, value);
    }

    public ReactiveCommand<Unit, Unit> DeleteChannelGroupCommand { get; }
    public IObservable<MeasurementChannelList> DeleteRequested => _deleteRequested;

    public ReactiveCommand<MeasurementChannel, Unit> RemoveChannelCommand { get; }

    /// <summary>
    /// Stops all mirrors and write-backs, disposes the commands, the mini view models and the
    /// subject.
    /// </summary>
    public void Dispose() => _cleanup.Dispose();

    private void RemoveChannel(MeasurementChannel channel)
    {
        _channelGroup.RemoveChannel(channel);
    }

    /// <summary>
    /// Only a yes answer emits the group. The group is not removed here.
    /// </summary>
    private async Task ConfirmDeleteGroup()
    {
        var result = await _messaging.AskForAYesNoDecision($"Are you sure you want to delete this {ChannelGroupTypeName}?", $"Delete {ChannelGroupTypeName}?");
        if (result)
            _deleteRequested.OnNext(_channelGroup);
    }
}
