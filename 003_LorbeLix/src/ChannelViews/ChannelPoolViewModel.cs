/*
 * Presents the channel pool as a grouped, filtered list for the UI, alongside the measurements
 * held in storage. Both services are resolved from the Splat locator in the constructor, so they
 * must be registered before the view model is created. Changes to FilterText or
 * SelectedMeasurement build a new predicate that DynamicData applies to the available channels,
 * and each resulting change replaces ListCollectionView on the UI thread. OnNavigatedTo sets
 * either the measurement or the filter text and records a channel to select once it appears in the
 * filtered list.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using LorbeLix.Measurements.Base;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Splat;
using System.Windows.Data;

namespace LorbeLix.ChannelViews;

public class ChannelPoolViewModel : ReactiveObject
{
	private readonly MeasurementStorage _storage;
	private ListCollectionView _listCollectionView = null!;
	private IChannel? _selectedChannel;
    private IChannel? _preferedSelectedChannel;
	private IEditChannelViewModel? _viewModel;
	public ChannelPool ChannelPool { get; }
    private readonly ReadOnlyObservableCollection<IMeasurement> _measurementList;
    public ReadOnlyObservableCollection<IMeasurement> MeasurementList => _measurementList;
    private string? _filterText;
    private IMeasurement? _selectedMeasurement;

    public ListCollectionView ListCollectionView
	{
		get => _listCollectionView;
		set => this.RaiseAndSetIfChanged(ref _listCollectionView, value);
	}

	public IChannel? SelectedChannel
	{
		get => _selectedChannel;
		set => this.RaiseAndSetIfChanged(ref _selectedChannel, value);
	}
	
	public IEditChannelViewModel? ViewModel
	{
		get => _viewModel;
		set => this.RaiseAndSetIfChanged(ref _viewModel, value);
	}

    public string? FilterText
    {
        get => _filterText;
        set => this.RaiseAndSetIfChanged(ref _filterText, value);
    }

    public IMeasurement? SelectedMeasurement
    {
        get => _selectedMeasurement;
        set => this.RaiseAndSetIfChanged(ref _selectedMeasurement, value);
    }
    
    public ChannelPoolViewModel()
    {
        ChannelPool = Locator.Current.GetService<ChannelPool>()!;
        _storage = Locator.Current.GetService<MeasurementStorage>()!;
        // Filter and measurement changes are throttled by 500 ms so typing rebuilds the list once
        // per pause; the throttle runs on the task pool, so the result is moved back to the UI
        // thread before binding.
        IObservable<Func<IChannel, bool>> predicate = this
            .WhenAnyValue(vm => vm.FilterText, vm => vm.SelectedMeasurement, (text, _) => text)
            .Throttle(TimeSpan.FromMilliseconds(500), RxApp.TaskpoolScheduler)
            .Select(CreatePredicate!);
        ChannelPool.AvailableChannels.Connect()
            .Filter(predicate)
            .Sort(SortExpressionComparer<IChannel>.Ascending(c => string.IsNullOrWhiteSpace(c.DisplayName))) 
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out var channels, 25)
            .Subscribe(_ =>
            {
                // A new view is built on every change set, so grouping by ChannelType is added to
                // each fresh view.
                ListCollectionView = new ListCollectionView(channels);
                if (!ListCollectionView.GroupDescriptions.Any())
                {
                    ListCollectionView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(IChannel.ChannelType)));
                }

                // The preferred channel is selected only after the throttled filter has let it
                // into the list, then cleared so later updates don't override the user's choice.
                if (_preferedSelectedChannel == null || !channels.Contains(_preferedSelectedChannel))
                    return;
                SelectedChannel = _preferedSelectedChannel;
                _preferedSelectedChannel = null;
            });

        _storage.MeasurementPool.Connect()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out _measurementList, 25)
            .Subscribe();

        this.WhenAnyValue(vm => vm.SelectedChannel)
            .WhereNotNull()
            .Subscribe();

    }

    /// <summary>
    /// The combined observable forwards only the text, so SelectedMeasurement is read from the
    /// property here and again each time the returned lambda runs.
    /// </summary>
    private Func<IChannel, bool> CreatePredicate(string text)
    {
        // Without a selected measurement, text shorter than 3 characters, including null, shows
        // every channel.
        if (SelectedMeasurement == null && (text == null || text.Length < 3))
            return _ => true;
        // A selected measurement takes precedence over the typed text.
        if (SelectedMeasurement != null)
        {
            // A channel passes if any entry in the measurement's configuration refers to it by ==,
            // which for IChannel is reference equality.
            return channel => SelectedMeasurement.Configuration.AllChannels.Items.Any(ch => ch.Channel == channel);
        }
        // For text "abc", a channel passes if its type name or display name contains "ABC" in any
        // case; a null display name is no match.
        return channel => channel.ChannelType.ToString().Contains(text, StringComparison.OrdinalIgnoreCase) ||
                          channel.DisplayName?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
    }
    
    public void OnNavigatedTo(string? filterText, IChannel? channel, Configuration? config)
    {
        // A stored measurement for the configuration takes over filtering, and filterText is then
        // ignored.
        var measurement = _storage.MeasurementPool.Get(config!);
        if (measurement != null)
        {
            SelectedMeasurement = measurement;
        }
        else
        {
            FilterText = filterText;
        }
        _preferedSelectedChannel = channel;
    }
}
