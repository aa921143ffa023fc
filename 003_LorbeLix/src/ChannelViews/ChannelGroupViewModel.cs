/*
 * Mirrors one channel group model into bindable UI state. The constructor subscribes to the
 * group's names, color indices and hide-peak flags, wraps its channels in mini view models and
 * filters and sorts the supplied available channels. It delivers these results on the main-thread
 * scheduler. Edits flow back the other way: HidePeakAtT0 and the throttled ExplicitName are
 * written to the group, and choosing SelectedChannelToAdd adds that channel and then clears the
 * choice. Every subscription, command and validation rule goes into one CompositeDisposable, which
 * Dispose releases together with Fitting.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using LorbeLix.MeasurementViews;
using LorbeLix.Primitives;
using LorbeLix.Measurements.Base;
using LorbeLix.UiToolkit.Controls;
using LorbeLix.Utilities;
using Debug = System.Diagnostics.Debug;

namespace LorbeLix.ChannelViews;

/// <summary>
///     A view model wrapping a channel group, responsible for adding/removing channels.
/// </summary>
public sealed class ChannelGroupViewModel : SeverityValidationObject
{
    /// <summary>
    /// Owns every subscription, command and validation rule created in the constructor, so one
    /// Dispose call tears them all down.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();
    private readonly MeasurementChannelList _channelGroup;
    private readonly ObservableAsPropertyHelper<bool> _showGroupControls;
    /// <summary>
    /// Reset to null after each add, so choosing the same channel again counts as a change and
    /// fires the add pipeline.
    /// </summary>
    private IChannel _selectedChannelToAdd;
    private bool _isDeletable;
    private bool _isRenameable;
    private string _implicitName = "";
    private string _explicitName = "";
    private int? _primaryColorIndex;
    private bool _isHidePeakAtT0Applicable;
    private bool _hidePeakAtT0;
    
    public string ChannelGroupTypeName { get; init; } = "channel group";

    public ReadOnlyObservableCollection<ChannelMiniViewModel> Channels { get; }

    public bool CanAddChannels { get; }

    public ReadOnlyObservableCollection<IChannel> AvailableChannels { get; }

    public IChannel SelectedChannelToAdd
    {
        get => _selectedChannelToAdd;
        set => this.RaiseAndSetIfChanged(ref _selectedChannelToAdd, value);
    }

    public bool IsDeletable
    {
        get => _isDeletable;
        set => this.RaiseAndSetIfChanged(ref _isDeletable, value);
    }

    public bool IsRenameable
    {
        get => _isRenameable;
        set => this.RaiseAndSetIfChanged(ref _isRenameable, value);
    }

    public bool EnableGroupControls => _showGroupControls.Value;

    public string ImplicitName
    {
        get => _implicitName;
        private set => this.RaiseAndSetIfChanged(ref _implicitName, value);
    }

    public string ExplicitName
    {
        get => _explicitName;
        set => this.RaiseAndSetIfChanged(ref _explicitName, value);
    }

    public int? PrimaryColorIndex
    {
        get => _primaryColorIndex;
        private set => this.RaiseAndSetIfChanged(ref _primaryColorIndex, value);
    }

    public bool IsHidePeakAtT0Applicable
    {
        get => _isHidePeakAtT0Applicable;
        private set => this.RaiseAndSetIfChanged(ref _isHidePeakAtT0Applicable, value);
    }

    public bool HidePeakAtT0
    {
        get => _hidePeakAtT0;
        set => this.RaiseAndSetIfChanged(ref _hidePeakAtT0, value);
    }

    public FittingViewModel Fitting { get; init; }

    public ReactiveCommand<Unit, Unit> DeleteChannelGroupCommand { get; }

    public ReactiveCommand<MeasurementChannel, Unit> RemoveChannelCommand { get; }

    public ChannelGroupViewModel(MeasurementChannelList channelGroup,
        IObservable<IChangeSet<IChannel>> availableChannels,
        Action<MeasurementChannelList> delete)
    {
        _channelGroup = channelGroup;
        CanAddChannels = channelGroup.ChannelOptions.CanAddChannels;

        // True when either flag is set. For example, deletable=false and renameable=true gives
        // true.
        _showGroupControls = this.WhenAnyValue(x => x.IsDeletable, x => x.IsRenameable,
            (isDeletable, isRenameable) => isDeletable || isRenameable)
            .ToProperty(this, x => x.EnableGroupControls)
            .DisposeWith(_cleanup);

        // One-way mirrors from the model. ObserveOn makes the setters raise PropertyChanged on the
        // UI thread whatever thread the model changes on.
        _channelGroup.WhenAnyValue(x => x.ImplicitName)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(name => ImplicitName = name)
            .DisposeWith(_cleanup);
        
        _channelGroup.WhenAnyValue(x => x.ExplicitName)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(name => ExplicitName = name)
            .DisposeWith(_cleanup);

        _channelGroup.WhenAnyValue(x => x.IsHidePeakAtT0Applicable)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(value => IsHidePeakAtT0Applicable = value)
            .DisposeWith(_cleanup);
        
        _channelGroup.WhenAnyValue(x => x.HidePeakAtT0)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(value => HidePeakAtT0 = value)
            .DisposeWith(_cleanup);
        
        // Takes the first color index, or null when there is none. For example, [3, 5] gives 3 and
        // [] gives null.
        _channelGroup.WhenAnyValue(x => x.ColorIndices)
            .Select(indices => indices.Count > 0 ? indices[0] : (int?)null)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(value => PrimaryColorIndex = value)
            .DisposeWith(_cleanup);

        // Each channel is wrapped in a ChannelMiniViewModel. DisposeMany disposes a wrapper when
        // its channel leaves the list or when this pipeline is disposed.
        _channelGroup.Channels.Connect()
            .Transform(ch => new ChannelMiniViewModel(ch))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .DisposeMany()
            .Bind(out var channels)
            .Subscribe()
            .DisposeWith(_cleanup);
        Channels = channels;

        // ChannelType is sorted descending. Within a type, named channels come before blank-named
        // ones because false sorts before true, and then channel number ascends. So a named
        // channel 7 precedes an unnamed channel 2 of the same type.
        var channelSort = SortExpressionComparer<IChannel>.Descending(ch => ch.ChannelType)
            .ThenByAscending(c => string.IsNullOrWhiteSpace(c.DisplayName))
            .ThenByAscending(ch => ch.ChannelNumber);
        // When OnlyPhysicalChannels is false, the filter lets every channel through. A change set
        // larger than 50 items makes the sort reset the list instead of applying individual moves.
        availableChannels
            .Filter(ch =>
                !channelGroup.ChannelOptions.OnlyPhysicalChannels || ch is PhysicalChannel) // Only filter if required.
            .Sort(channelSort, resetThreshold: 50)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out var available)
            .Subscribe()
            .DisposeWith(_cleanup);
        AvailableChannels = available;

        // Skip(1) drops the value WhenAnyValue emits on subscribe, so building the view model
        // writes nothing back to the group.
        this.WhenAnyValue(x => x.HidePeakAtT0)
            .Skip(1)
            .Subscribe(value => _channelGroup.HidePeakAtT0 = value)
            .DisposeWith(_cleanup);

        // Each change restarts a 200 ms timer. Typing "abc" quickly therefore produces one write
        // of "abc" instead of three writes.
        this.WhenAnyValue(x => x.ExplicitName)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(200), RxSchedulers.MainThreadScheduler)
            .Subscribe(value => _channelGroup.ExplicitName = value)
            .DisposeWith(_cleanup);

        // The add runs on whichever thread set the property, and only the reset to null is
        // scheduled on the main thread. That reset passes through this pipeline again, and
        // WhereNotNull discards it.
        this.WhenAnyValue(x => x.SelectedChannelToAdd)
            .Skip(1)
            .WhereNotNull()
            .Do(channel => _channelGroup.AddChannel(channel))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => SelectedChannelToAdd = null)
            .DisposeWith(_cleanup);

        // The command can execute only while IsDeletable is true. The callback receives the
        // underlying group, not this view model.
        DeleteChannelGroupCommand = ReactiveCommand.Create(() => delete(_channelGroup), this.WhenAnyValue(x => x.IsDeletable))
            .DisposeWith(_cleanup);

        RemoveChannelCommand = ReactiveCommand.Create<MeasurementChannel>(RemoveChannel)
            .DisposeWith(_cleanup);

        // Clamped to at least 1, so a zero or negative MinChannelCount still requires one channel.
        // A minimum of 3 yields the message "Add at least 3 channels".
        var minChannelCount = Math.Max(1, channelGroup.ChannelOptions.MinChannelCount);
        this.ValidationRule(_channelGroup.Channels.CountChanged.Select(count => count >= minChannelCount),
            minChannelCount == 1 ? "Add a channel" : $"Add at least {minChannelCount} channels")
            .DisposeWith(_cleanup);
        // A channel passes if it is valid or is an incomplete processor. Incomplete processors are
        // reported by the next rule at Recommendation severity instead of also failing this one.
        this.ValidationRule(AllChannels(ch => ch.IsValid.CombineLatest(IsIncompleteProcessor(ch), (valid, incomplete) => valid || incomplete)),
                $"Assign all channels")
            .DisposeWith(_cleanup);
        this.ValidationRule(AllChannels(ch => IsIncompleteProcessor(ch).Select(incomplete => !incomplete)),
                "Complete the selected processors", ValidationSeverity.Info)
            .DisposeWith(_cleanup);

        // The distinctness rule is registered only when the options require it, so otherwise
        // duplicates raise no message.
        if (channelGroup.ChannelOptions.RequireDistinctChannels)
            this.ValidationRule(_channelGroup.AreChannelsDistinct, "The same channel cannot be used twice",
                    ValidationSeverity.Info)
                .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Releases the subscriptions first, then the Fitting view model, then the base validation
    /// state.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cleanup.Dispose();
            Fitting?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void RemoveChannel(MeasurementChannel channel)
    {
        _channelGroup.RemoveChannel(channel);
    }

    /// <summary>
    /// Maps each channel through a predicate and returns an observable true if all channels returns true, respectively.
    /// </summary>
    private IObservable<bool> AllChannels(Func<MeasurementChannel, IObservable<bool>> isTrueFor)
    {
        // On every list change the channels are re-mapped to one boolean stream each. SwitchSelect
        // drops the streams of the previous list, and CombineLatest ANDs the latest values, so
        // true, false, true gives false. An empty list is true. StartWith(true) supplies a value
        // before the first change set is processed.
        return _channelGroup.Channels.Connect()
            .QueryWhenChanged(query => query.Select(isTrueFor).ToList()) // Also called at subscribe.
            .SwitchSelect(observables =>
                observables.Count != 0
                    ? observables.CombineLatest().Select(values => values.All(value => value))
                    : Observable.Return(true)) // If no channels are here, all channels trivially returns true.
            .StartWith(true);
    }

    /// <summary>
    /// Emits true only while the channel is enabled and its source is an IProcessor whose
    /// configuration is incomplete. A disabled channel or a non-processor source yields false.
    /// Changing either property swaps the inner stream.
    /// </summary>
    private static IObservable<bool> IsIncompleteProcessor(MeasurementChannel channel)
    {
        return channel.WhenAnyValue(ch => ch.IsEnabled, ch => ch.Channel,
                (isEnabled, source) => isEnabled ? source as IProcessor : null)
            .Select(processor => processor?.Configuration.WhenAnyValue(c => c.IsConfigurationComplete)
                .Select(complete => !complete) ?? Observable.Return(false))
            .Switch(); // Make sure to unsubscribe from latest inner observable, for instance to no longer wait for Configuration to complete.
    }
}
