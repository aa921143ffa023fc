/*
 * Keeps a sorted, main-thread list of the pool's available channels for one measurement channel,
 * optionally only physical inputs, and, when that channel belongs to a processor, only channels
 * the pool places before it. A separate watch on the pool drops that list subscription once the
 * processor itself is removed. Two more subscriptions follow the measurement channel's selected
 * channel: one derives the selection flag, the other mirrors a multi-headed processor's heads. All
 * subscriptions end in Dispose.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Splat;
using LorbeLix.Measurements.Base;

namespace LorbeLix.ChannelViews;

public sealed class ChannelSelectorViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Resolved from the Splat locator once per instance, so the pool must be registered before
    /// this view model is created.
    /// </summary>
    private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>();
    private readonly ReadOnlyObservableCollection<IChannel> _channels;
    private readonly CompositeDisposable _cleanup = new();
    private bool _isProcessorHead;
    private readonly ObservableAsPropertyHelper<bool> _isChannelSelected;
    /// <summary>
    /// Held apart from _cleanup because it is replaced each time the selected channel changes.
    /// </summary>
    private IDisposable? _processorHeadsDisposable;
    
    public ReadOnlyObservableCollection<IChannel> Channels => _channels;

    public bool IsProcessorHead
    {
        get => _isProcessorHead;
        private set => this.RaiseAndSetIfChanged(ref _isProcessorHead, value);
    }

    public IReadOnlyList<IProcessorHead> ProcessorHeads
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = [];

    public MeasurementChannel MeasurementChannel { get; }
    public bool IsChannelSelected => _isChannelSelected.Value;

    public ChannelSelectorViewModel(MeasurementChannel measurementChannel, bool physicalOnly = false)
    {
        MeasurementChannel = measurementChannel;

        // A null result makes the later filter pass every channel, so only a processor-owned
        // channel limits the list.
        IProcessor? processor = _channelPool.FindProcessorForChannel(measurementChannel);

        // Sort by type, named channels first, then physical channels by number and everything else by pool order
        IComparer<IChannel> comparer =
            SortExpressionComparer<IChannel>.Descending(ch => ch.ChannelType)
                .ThenByAscending(c => string.IsNullOrWhiteSpace(c.DisplayName))
                .ThenByAscending(ch => ch.ChannelType == ChannelType.Physical
                    ? ch.ChannelNumber
                    : _channelPool.AvailableChannels.List.Items.IndexOf(ch));
        
        // Filter only physical channels if requested
        Func<IChannel, bool>? filterPredicate = physicalOnly
            ? ch => ch.ChannelType == ChannelType.Physical
            : null;
        
        // Trigger resort signal when DisplayName changes
        IObservable<System.Reactive.Unit> resortSignal = _channelPool.AvailableChannels
            .Connect()
            .WhenAnyPropertyChanged("DisplayName")
            .Select(_ => System.Reactive.Unit.Default)
            .Throttle(TimeSpan.Zero, ReactiveUI.RxSchedulers.MainThreadScheduler);
        
        // The resort signal re-sorts after DisplayName edits, which the comparer's named-first
        // rule depends on; 10000 is the reset threshold passed to Sort. The Throttle with zero
        // delay merges a burst of those edits into one resort on the main thread.
        IDisposable sub = _channelPool.AvailableChannels
            .Connect(filterPredicate)
            .Filter(ch => processor == null || _channelPool.IsBefore(ch, processor))
            .Sort(comparer, SortOptions.None, resortSignal, null, 10000)
            .ObserveOn(ReactiveUI.RxSchedulers.MainThreadScheduler)
            .Bind(out _channels)
            .Subscribe()
            .DisposeWith(_cleanup);
        
        _channelPool.AvailableChannels.Connect()
            .OnItemRemoved(ch =>
            {
                // After this, Channels keeps its last contents but no longer follows the pool.
                if (ch == processor) sub.Dispose();
            })
            .Subscribe().DisposeWith(_cleanup);
        
        // Starts as false and becomes true once MeasurementChannel.Channel is non-null.
        _isChannelSelected = this.WhenAnyValue(x => x.MeasurementChannel.Channel, selector: channel => channel != null)
            .ToProperty(this, x => x.IsChannelSelected, false, ReactiveUI.RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);
        
        this.WhenAnyValue(x => x.MeasurementChannel.Channel)
            .Subscribe(channel =>
            {
                // Dropping the previous subscription first stops an earlier processor's heads from
                // overwriting ProcessorHeads.
                _processorHeadsDisposable?.Dispose();
                _processorHeadsDisposable = null;
                
                if (channel is IProcessor { Configuration: MultiHeadedProcessorConfiguration config })
                {
                    IsProcessorHead = true;
                    _processorHeadsDisposable = config.WhenAnyValue(c => c.ProcessorHeads)
                        .Subscribe(heads => ProcessorHeads = heads);
                }
                else
                {
                    IsProcessorHead = false;
                    // Resetting to an empty list means views never see heads from a channel that
                    // is no longer selected.
                    ProcessorHeads = [];
                }
            })
            .DisposeWith(_cleanup);
    }

    public void Dispose()
    {
        _cleanup?.Dispose();
        // Disposed separately because it is not part of _cleanup.
        _processorHeadsDisposable?.Dispose();
    }
}
