/*
 * Backs the screen where a measurement's configuration is edited. Each channel group in the
 * Configuration is mirrored as a ChannelGroupViewModel on the main-thread scheduler, and the user
 * picks a channel to edit either through EditChannelCommand or by stepping with
 * CycleEditingChannel. A list of property names to hide is rebuilt from the configuration whenever
 * one of its properties changes. When built from a measurement, it also tracks whether that
 * measurement is running; without one, it is in creator mode. All subscriptions are collected in
 * _cleanup and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Splat;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using static LorbeLix.Measurements.FrequencyCounterMeasurement;
using static LorbeLix.Measurements.FrequencyStabilityMeasurement;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;

namespace LorbeLix.MeasurementViews;

public sealed class MeasurementConfigurationViewModel : ReactiveObject, IDisposable
{
    private MeasurementChannel? _editingChannel;
    private IEditChannelViewModel? _editingChannelViewModel;
    private bool _isEditingChannel;
    private bool _isMeasurementRunning;
    /// <summary>
    /// Resolved once at construction; its AvailableChannels feed is handed to each channel group
    /// view model.
    /// </summary>
    private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>().NotNull();
    private readonly CompositeDisposable _cleanup = new();
    /// <summary>
    /// Edited only through EditDiff, so only names that were added or removed reach the bound
    /// HiddenProperties collection.
    /// </summary>
    private readonly SourceList<string> _hiddenProperties = new();

    public Configuration Configuration { get; }
    public ReadOnlyObservableCollection<ChannelGroupViewModel> ChannelGroups { get; }
    public bool CanAddChannelGroups { get; }
    public ObservableCollectionExtended<string> HiddenProperties { get; } = [];
    public bool InCreator { get; }
    public bool AreChannelsReadOnly { get; }

    public MeasurementChannel? EditingChannel
    {
        get => _editingChannel;
        private set => this.RaiseAndSetIfChanged(ref _editingChannel, value);
    }

    public IEditChannelViewModel? EditingChannelViewModel
    {
        get => _editingChannelViewModel;
        private set => this.RaiseAndSetAndDisposeIfChanged(ref _editingChannelViewModel, value);
    }

    public bool IsEditingChannel
    {
        get => _isEditingChannel;
        set => this.RaiseAndSetIfChanged(ref _isEditingChannel, value);
    }

    public ToastMessageQueue ValidationMessage { get; } = new();
    public bool ShowReferenceClockUi => Configuration.Options.ShowReferenceClockUi;

    public bool IsMeasurementRunning
    {
        get => _isMeasurementRunning;
        private set => this.RaiseAndSetIfChanged(ref _isMeasurementRunning, value);
    }

    public ReactiveCommand<Unit, Unit> AddChannelGroupCommand { get; }
    public ReactiveCommand<MeasurementChannel, Unit> EditChannelCommand { get; }

    public MeasurementConfigurationViewModel(IMeasurement measurement)
        : this(measurement.Configuration, measurement)
    {
    }

    public MeasurementConfigurationViewModel(Configuration configuration)
        : this(configuration, null)
    {
    }

    private MeasurementConfigurationViewModel(Configuration configuration, IMeasurement? measurement)
    {
        Configuration = configuration;

        // Creator mode means no measurement exists yet, and channels are read-only only in creator
        // mode for a simulation configuration.
        InCreator = measurement is null;
        AreChannelsReadOnly = InCreator && MeasurementHelper.IsSimulationMeasurement(Configuration);

        AddChannelGroupCommand = ReactiveCommand.Create(AddChannelGroup).DisposeWith(_cleanup);
        EditChannelCommand = ReactiveCommand.Create<MeasurementChannel>(EditChannel).DisposeWith(_cleanup);

        // Pending validation toasts are dropped each time the configuration reports itself
        // complete; emissions of false are filtered out.
        this.WhenAnyValue(x => x.Configuration.IsConfigurationComplete)
            .Where(x => x)
            .Subscribe(_ => ValidationMessage.Clear())
            .DisposeWith(_cleanup);

        ConnectHiddenProperties();

        if (measurement is not null)
        {
            measurement.WhenAnyValue(meas => meas.State)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(state => IsMeasurementRunning = state == MeasurementState.Running)
                .DisposeWith(_cleanup);
        }

        CanAddChannelGroups = Configuration.ChannelOptions.CanAddChannelGroups;

        // Each group becomes a view model that DisposeMany disposes when its group is removed, and
        // a DeleteRequested from any group is routed back to Configuration.RemoveChannelGroup.
        var cgs = Configuration.ChannelGroups
            .Connect()
            .Transform(group => new ChannelGroupViewModel(group, _channelPool.AvailableChannels.Connect()) { ChannelGroupTypeName = "measurement trace" })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .DisposeMany()
            .Bind(out var channelGroups)
            .MergeMany(vm => vm.DeleteRequested)
            .Subscribe(Configuration.RemoveChannelGroup)
            .DisposeWith(_cleanup);

        ChannelGroups = channelGroups;

        // A lone group can be neither deleted nor renamed; with two or more groups, every group
        // gets both abilities.
        Configuration.ChannelGroups.CountChanged
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(count =>
            {
                bool isDeletable = count > 1;
                foreach (ChannelGroupViewModel group in ChannelGroups)
                {
                    group.IsDeletable = isDeletable;
                    group.IsRenameable = isDeletable;
                }
            })
            .DisposeWith(_cleanup);
    }

    public void Dispose()
    {
        // Subscriptions are torn down first so that no further updates reach the editor or group
        // view models while they are disposed.
        _cleanup.Dispose();
        EditingChannelViewModel?.Dispose();
        foreach (ChannelGroupViewModel group in ChannelGroups)
            group.Dispose();
    }

    public void CycleEditingChannel(int step)
    {
        var channels = Configuration.ChannelGroups.Items.SelectMany(group => group.Channels.Items).ToArray();
        // Adding channels.Length keeps the sum non-negative before the modulo, so a step of -1
        // from the first channel wraps to the last. With 4 channels and no channel being edited,
        // step 1 lands on index 0 and step -1 on index 3. With no channels at all, nothing
        // happens.
        if (channels.Length == 0)
            return;
        // Yields -1 when no channel is being edited or the edited channel is no longer in any
        // group.
        int current = Array.IndexOf(channels, EditingChannel);
        if (current < 0 && step < 0)
            current = 0;
        int index = (current + step + channels.Length) % channels.Length;
        EditChannel(channels[index]);
    }

    private void AddChannelGroup() => Configuration.AddChannelGroup();

    /// <summary>
    /// A channel with no underlying Channel only raises an error toast, and the current editor is
    /// left unchanged.
    /// </summary>
    private void EditChannel(MeasurementChannel channel)
    {
        if (channel.Channel is null)
        {
            ValidationMessage.Enqueue(channel.ChannelLabel + " is not yet selected!", NotificationSeverity.Error);
            return;
        }

        EditingChannel = channel;
        // The editor view model is rebuilt on every call, even when the same channel is chosen
        // again.
        EditingChannelViewModel = ChannelToViewModel.CreateChannelViewModel(channel);
        // Set last so the editor opens only once the channel and its view model are in place; the
        // public setter lets the view close it.
        IsEditingChannel = true;
    }

    private void ConnectHiddenProperties()
    {
        _hiddenProperties
            .Connect()
            .Bind(HiddenProperties)
            .Subscribe()
            .DisposeWith(_cleanup);

        // StartWith emits once at subscription, so the hidden list is filled before any property
        // changes.
        Configuration.WhenAnyPropertyChanged()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .StartWith(Configuration)
            .Subscribe(_ => _hiddenProperties.EditDiff(GetHiddenProperties()))
            .DisposeWith(_cleanup);
    }

    private IReadOnlyList<string> GetHiddenProperties()
    {
        var result = new List<string>();

        // Exactly one of the two duration options is always hidden: Basic run mode hides
        // StartForDuration, and any other mode hides InfiniteStartForDuration.
        string startForDuration = Configuration.RunMode == RunMode.Basic
            ? nameof(PilotViewModel.StartForDuration)
            : nameof(PilotViewModel.InfiniteStartForDuration);
        result.Add(startForDuration);

        if (!Configuration.Options.IsAutosaveAvailable)
            result.Add(nameof(Configuration.AutosaveMainData));

        // The directory is hidden when autosave is unavailable or main-data autosave is off, and
        // is shown only when both allow it.
        if (!Configuration.Options.IsAutosaveAvailable || !Configuration.AutosaveMainData)
            result.Add(nameof(Configuration.AutosaveDirectory));

        // ReferenceFrequency is shown only in the DiffMHz display mode.
        if (Configuration is FrequencyCounterConfiguration { DisplayMode: not FrequencyCounterDisplayMode.DiffMHz })
        {
            result.Add(nameof(FrequencyCounterConfiguration.ReferenceFrequency));
        }

        // NominalFrequency is hidden while the trace is Signal.
        if (Configuration is FrequencyStabilityConfiguration { FrequencyTrace: FrequencyTrace.Signal })
        {
            result.Add(nameof(FrequencyStabilityConfiguration.NominalFrequency));
        }

        return result;
    }
}
