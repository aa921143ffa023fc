/*
 * Presents, for one measurement channel, a sorted live list of the pool channels it can pick from
 * and, when the chosen channel is a multi-headed processor, a live list of that processor's head
 * names. The constructor wires every pipeline. Pool changes go through the filter and sort, onto
 * the main thread and into Channels. Each change of MeasurementChannel.Channel tears down the
 * head-name pipeline and builds it again. A head rename saves the current head index before the
 * change set is applied and writes it back after the bound list updates, so the selection survives
 * the reorder.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Splat;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.ChannelViews;

public sealed class ChannelSelectorViewModel : ReactiveObject, IDisposable
{
	private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>();
	private readonly CompositeDisposable _cleanup = [];

	public ReadOnlyObservableCollection<IChannel> Channels => _channels;
	private readonly ReadOnlyObservableCollection<IChannel> _channels;

	private bool _isProcessorHead;
	public bool IsProcessorHead
	{
		get => _isProcessorHead;
		private set => this.RaiseAndSetIfChanged(ref _isProcessorHead, value);
	}

	public ReadOnlyObservableCollection<string> ProcessorHeadNames
	{
		get => _processorHeadNames;
		private set => this.RaiseAndSetIfChanged(ref _processorHeadNames, value);
	}

	public MeasurementChannel MeasurementChannel { get; }

	private readonly ObservableAsPropertyHelper<bool> _isChannelSelected;
	public bool IsChannelSelected => _isChannelSelected.Value;

	IDisposable? _processorHeadsDisposable;
	ReadOnlyObservableCollection<string> _processorHeadNames = new(new ObservableCollection<string>());

	private int _persistedHeadIndexForHeadsRefresh = -1;

	public ChannelSelectorViewModel(MeasurementChannel measurementChannel, bool physicalOnly = false)
	{
		MeasurementChannel = measurementChannel;

		IProcessor? processor = _channelPool.FindProcessorForChannel(measurementChannel);

		// Orders by channel type, descending. Named channels come before blank-named ones, because
		// false sorts before true. Physical channels then go by ChannelNumber and all others by
		// their position in the pool list.
		var comparer = SortExpressionComparer<IChannel>.Descending(ch => ch.ChannelType)
			.ThenByAscending(c => string.IsNullOrWhiteSpace(c.DisplayName))
			.ThenByAscending(ch => ch.ChannelType == ChannelType.Physical
				? ch.ChannelNumber
				: _channelPool.AvailableChannels.List.Items.IndexOf(ch));

		// A null filter lets Connect pass every channel, so only physicalOnly narrows the source.
		var filterFunc = physicalOnly ? ch => ch.ChannelType == ChannelType.Physical : (Func<IChannel, bool>?)null;

		// Emits once per DisplayName change, deferred to the main-thread scheduler, so renames
		// raised together can fold into one resort.
		var chRefresh = _channelPool.AvailableChannels.Connect()
			.WhenAnyPropertyChanged(nameof(IChannel.DisplayName))
			.Select(_ => Unit.Default)
			.Throttle(TimeSpan.Zero, RxSchedulers.MainThreadScheduler);

		// A change set with more than 10000 sort changes, or more than 25 bound changes, becomes a
		// collection reset instead of single moves.
		var subscription = _channelPool.AvailableChannels.Connect(filterFunc)
			.Filter(ch => processor is null || _channelPool.IsBefore(ch, processor))				// filter out the channels which are after the processor
			.Sort(comparer, SortOptions.None, resort: chRefresh, resetThreshold: 10000)
			.ObserveOn(RxSchedulers.MainThreadScheduler)
			.Bind(out _channels, 25)
			.Subscribe()
			.DisposeWith(_cleanup);

		_channelPool.AvailableChannels.Connect()
			.OnItemRemoved(ch =>
			{
				// When this channel's processor is removed from the pool, the channel-list
				// pipeline is disposed and Channels keeps its last contents.
				if (ch == processor)
					subscription.Dispose();
			})
			.Subscribe()
			.DisposeWith(_cleanup);


		_isChannelSelected = this.WhenAnyValue(x => x.MeasurementChannel.Channel)
			.Select(channel => channel != null)
			.ToProperty(this, x => x.IsChannelSelected)
			.DisposeWith(_cleanup);

		var headComparer = SortExpressionComparer<IProcessorHead>.Ascending(head => head is SumHead) //set sum heads last
			.ThenByAscending(head => head.Stamp); //set by stamps - sum head does not have a stamp

		this.WhenAnyValue(x => x.MeasurementChannel.Channel).Subscribe(channel =>
		{
			// The previous channel's head subscription is released first, so at most one head
			// pipeline is alive.
			_processorHeadsDisposable?.Dispose();
			_processorHeadsDisposable = null;

			if (channel is IProcessor processor && processor.Configuration is MultiHeadedProcessorConfiguration cfg)
			{
				IsProcessorHead = true;

				// Passing true to Transform rebuilds the string on refresh, so a renamed head
				// shows its new name. Blank names become a fixed placeholder.
				_processorHeadsDisposable = cfg.GetProcessorHeadsObservable()
					.AutoRefresh(head => head.Name)
					.Do(PersistHeadIndexOnRefresh)
					.Sort(headComparer, SortOptions.None, resort: null, resetThreshold: 50)
					.Transform(head => string.IsNullOrWhiteSpace(head.Name) ? "𝘯𝘢𝘮𝘦𝘭𝘦𝘴𝘴" : head.Name, true)
					.Bind(out ReadOnlyObservableCollection<string> _processorHeadNames, 25)
					.Subscribe(_ => RestoreHeadIndex());

				ProcessorHeadNames = _processorHeadNames;
			}
			else
			{
				IsProcessorHead = false;
				ProcessorHeadNames = new(new ObservableCollection<string>());
			}
		}).DisposeWith(_cleanup);
	}

	public void Dispose()
	{
		_cleanup?.Dispose();
		// The head subscription sits outside _cleanup because each channel change replaces it, so
		// it is disposed separately.
		_processorHeadsDisposable?.Dispose();
	}

	// When the processor is updated, the head filter is messed up if the changed
	// filters selected head index. The filter-lists now also have matching indicies,
	// but the previously selected index might no longer be a valid selection. Thats
	// why we store the previously selected index
	private void PersistHeadIndexOnRefresh(IChangeSet<IProcessorHead> set)
	{
		if (set.Refreshes > 0)
		{
			_persistedHeadIndexForHeadsRefresh = MeasurementChannel.ChannelHeadIndex;
		}
	}

	private void RestoreHeadIndex()
	{
		// -1 means no refresh is pending. The index is cleared after one restore, so later
		// ordinary change sets leave the selection alone.
		if (_persistedHeadIndexForHeadsRefresh != -1)
		{
			MeasurementChannel.ChannelHeadIndex = _persistedHeadIndexForHeadsRefresh;
			_persistedHeadIndexForHeadsRefresh = -1;
		}
	}
}
