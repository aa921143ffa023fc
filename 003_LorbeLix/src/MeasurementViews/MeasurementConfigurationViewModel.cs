/*
 * Builds the view model behind a measurement configuration panel. Its constructor wires several
 * reactive pipelines into one shared CompositeDisposable. Each channel group in Configuration
 * becomes a ChannelGroupViewModel in ChannelGroups. Their validity streams fold into
 * AreChannelGroupsValid. The measurement's state drives IsMeasurementRunning, and every
 * configuration change recomputes the names of properties the view should hide. Both public
 * constructors lead to the private one; passing no measurement selects creator mode, which has no
 * running state and no fitting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Splat;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Fitting;
using static LorbeLix.Measurements.FrequencyCounterMeasurement;
using static LorbeLix.Measurements.FrequencyStabilityMeasurement;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Clipboard;
using LorbeLix.Primitives.Interactions;
using ElriVik.TimeTagger;

namespace LorbeLix.MeasurementViews;

/// <summary>
/// ViewModel for measurement configuration.
/// </summary>
public sealed class MeasurementConfigurationViewModel : ReactiveObject, IDisposable
{
    #region Private Data

    /// <summary>
    /// Used both as each group view model's type name and inside the delete confirmation text.
    /// </summary>
    private const string _groupTypeName = "measurement trace";

    /// <summary>
    /// Both services are resolved from the Splat locator by field initializers, which run before
    /// any constructor body.
    /// </summary>
    private readonly ChannelPool _channelPool =
        Locator.Current.GetService<ChannelPool>().NotNull("Locator.Current.GetService<ChannelPool>()");

    private readonly IMessagingInteractions _messaging =
        Locator.Current.GetService<IMessagingInteractions>().NotNull("Locator.Current.GetService<IMessagingInteractions>()");

    /// <summary>
    /// Owns every command and subscription created in the constructor; Dispose releases it first.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();

    /// <summary>
    /// Edited only by ConnectHiddenProperties; HiddenProperties is its bound mirror that the view
    /// reads.
    /// </summary>
    private readonly SourceList<string> _hiddenProperties = new();
    /// <summary>
    /// Gets collection of hidden properties.
    /// </summary>
    public ObservableCollectionExtended<string> HiddenProperties { get; } = [];

    /// <summary>
    /// Assigned through the out parameter of ToProperty in the constructor.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _areChannelGroupsValid;

    #endregion

    #region Public Interface

    /// <summary>
    /// Configuration.
    /// </summary>
    public Configuration Configuration { get; }

    /// <summary>
    /// Gets <see cref="ChannelGroups"/>.
    /// </summary>
    public ReadOnlyObservableCollection<ChannelGroupViewModel> ChannelGroups { get; }

    /// <summary>
    /// Indicates whether new channel groups can be added on user request.
    /// </summary>
    public bool CanAddChannelGroups { get; }

    /// <summary>
    /// Gets whether the view model is used in the measurement creator, without a measurement.
    /// </summary>
    public bool InCreator { get; }

    /// <summary>
    /// Gets whether the channels are readonly.
    /// </summary>
    public bool AreChannelsReadOnly { get; }

    /// <summary>
    /// Indicates whether all channel groups are valid. 
    /// </summary>
    public bool AreChannelGroupsValid => _areChannelGroupsValid.Value;

    /// <summary>
    /// Indicates whether the device running the measurement has a hardware reference clock or a reference clock that is configured as hardware reference clock.
    /// </summary>
    public bool ShowReferenceClockUi => Configuration.Options.ShowReferenceClockUi;

    /// <summary>
    /// Set only by the measurement State subscription, so it stays false in creator mode.
    /// </summary>
    private bool _isMeasurementRunning;
    /// <summary>
    /// Indicates whether a measurement is running.
    /// This field is only used for watch measurements, because watch measurements are always running so their <see cref="Configuration.RunMode"/> and <see cref="Configuration.Started"/> fields can't help in deciding when to request a fit.
    /// </summary>
    public bool IsMeasurementRunning
    {
        get => _isMeasurementRunning;
        private set => this.RaiseAndSetIfChanged(ref _isMeasurementRunning, value);
    }

    /// <summary>
    /// Gets the command for adding new channel groups.
    /// </summary>
    public ReactiveCommand<Unit, Unit> AddChannelGroupCommand { get; }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="measurement">Measurement.</param>
    /// <param name="models">Fitting models.</param>
    /// <param name="clipboard">Clipboard service.</param>
    public MeasurementConfigurationViewModel(IMeasurement measurement, IReadOnlyList<IFittingModel> models, IClipboardService clipboard) : this(measurement.Configuration, measurement, models, clipboard)
    {
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="configuration">Configuration.</param>
    public MeasurementConfigurationViewModel(Configuration configuration) : this(configuration, null, [], null)
    {
    }

    private MeasurementConfigurationViewModel(Configuration configuration, IMeasurement? measurement, IReadOnlyList<IFittingModel> models, IClipboardService? clipboard)
    {
        Configuration = configuration;

        InCreator = measurement == null;
        // Channels are read-only only while creating a simulation measurement.
        AreChannelsReadOnly = InCreator && MeasurementHelper.IsSimulationMeasurement(Configuration);

        AddChannelGroupCommand = ReactiveCommand.Create(AddChannelGroup).DisposeWith(_cleanup);

        // The hidden property list starts from the current configuration synchronously, because
        // StartWith sits after ObserveOn, so it is filled when construction ends.
        ConnectHiddenProperties();

        if (measurement != null)
        {
            // Marshalled to the main thread because setting IsMeasurementRunning raises a property
            // change for the view.
            measurement.WhenAnyValue(meas => meas.State)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(state =>
                {
                    IsMeasurementRunning = state == MeasurementState.Running;
                })
                .DisposeWith(_cleanup);
        }

        CanAddChannelGroups = Configuration.ChannelOptions.CanAddChannelGroups;
        // Fitting needs a live measurement. When canFit is false, clipboard.NotNull is never
        // evaluated, which lets the Configuration-only constructor pass a null clipboard.
        var canFit = measurement != null && Configuration.Options.IsFittingAvailable;

        // In creator mode a single null frame is emitted, so every fit stream yields just null.
        var frames = measurement == null
            ? Observable.Return((DataFrame?)null)
            : measurement.WhenAnyValue(meas => meas.CurrentData).ObserveOn(RxSchedulers.MainThreadScheduler);

        // Transform keeps one view model per group. DisposeMany disposes a view model when its
        // group is removed, and Bind publishes the list on the main thread through channelGroups.
        Configuration.ChannelGroups
            .Connect()
            .Transform(group =>
            {
                // The delete callback passed here asks the user before removing the group from
                // Configuration.
                var model = new ChannelGroupViewModel(group, _channelPool.AvailableChannels.Connect(), DeleteChannelGroup)
                {
                    ChannelGroupTypeName = _groupTypeName,
                    Fitting = !canFit
                        ? null
                        : new FittingViewModel(group, models, FitResults(group), Configuration.XUnit, Configuration.WhenAnyValue(c => c.YUnit), clipboard.NotNull(nameof(clipboard))),
                };

                // Projects every new data frame to the fit stored under this group's Id; a null
                // frame gives a null fit.
                IObservable<MeasurementFit?> FitResults(MeasurementChannelList group)
                {
                    return frames.Select(frame => frame?.GetFit(group.Id));
                }

                return model;
            })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .DisposeMany()
            .Bind(out var channelGroups)
            .Subscribe()
            .DisposeWith(_cleanup);
        ChannelGroups = channelGroups;

        // On every list change, collects each view model's validity stream and switches to
        // combining their latest values. For example, true, false and true give false. An empty
        // list counts as valid, StartWith(true) supplies a value before the first combination, and
        // DistinctUntilChanged drops repeats.
        _areChannelGroupsValid = ChannelGroups
            .ToObservableChangeSet()
            .QueryWhenChanged(vms => vms.Select(vm => vm.ValidationContext.Valid).ToList())
            .SwitchSelect(observables =>
            {
                return observables.Count != 0
                    ? observables.CombineLatest().Select(states => states.All(valid => valid))
                    : Observable.Return(true);
            })
            .StartWith(true)
            .DistinctUntilChanged()
            .ToProperty(this, _ => _.AreChannelGroupsValid, out _areChannelGroupsValid)
            .DisposeWith(_cleanup);

        // Deleting and renaming are allowed only while more than one group exists, so the last
        // group can never be removed. For example, a count of 2 enables both, and after one
        // deletion a count of 1 disables them on the remaining group.
        Configuration.ChannelGroups.CountChanged
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(count =>
            {
                var canDelete = count > 1;
                foreach (var vm in ChannelGroups)
                {
                    vm.IsDeletable = canDelete;
                    vm.IsRenameable = canDelete;
                }
            })
            .DisposeWith(_cleanup);
    }

    #endregion

    #region IDisposable Interface

    /// <summary>
    /// Dispose of resources owned by this class
    /// </summary>
    public void Dispose()
    {
        // Stopping the pipelines first means the list no longer changes while it is iterated
        // below.
        _cleanup.Dispose();
        foreach (var item in ChannelGroups)
        {
            item.Dispose();
        }
    }

    #endregion

    #region Private Implementation

    private void AddChannelGroup()
    {
        Configuration.AddChannelGroup();
    }

    private void DeleteChannelGroup(MeasurementChannelList group)
    {
        try
        {
            // GetValueOrDefault turns a null dialog result into false, so only an explicit Yes
            // deletes.
            var delete =
                _messaging.ShowMessageBox(
                        $"Are you sure you want to delete {_groupTypeName} '{group.Name}'?", "Delete measurement trace",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question)
                    .GetValueOrDefault();

            if (!delete)
                return;

            Configuration.RemoveChannelGroup(group);
        }
        catch (Exception e)
        {
            // Exceptions from the dialog or the removal go to Checker.ShouldNotBeHere instead of
            // escaping to the group view model that invoked this callback.
            Checker.ShouldNotBeHere(e);
        }
    }

    private void ConnectHiddenProperties()
    {
        _hiddenProperties
            .Connect()
            .Bind(HiddenProperties)
            .Subscribe()
            .DisposeWith(_cleanup);

        // Any property change recomputes the whole list. EditDiff then applies only the
        // differences, so the bound collection sees only the individual additions and removals.
        Configuration.WhenAnyPropertyChanged()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .StartWith(Configuration)
            .Subscribe(_ =>
            {
                _hiddenProperties.EditDiff(GetHiddenProperties());
            })
            .DisposeWith(_cleanup);
    }

    private IReadOnlyList<string> GetHiddenProperties()
    {
        var result = new List<string>();

        // Exactly one duration property is always hidden: Infinite run mode hides StartForDuration,
        // and any other mode hides InfiniteStartForDuration.
        var hidden = Configuration.RunMode == RunMode.Infinite ? nameof(Configuration.StartForDuration) : nameof(Configuration.InfiniteStartForDuration);
        result.Add(hidden);

        if (!Configuration.Options.IsAutosaveDataAvailable)
        {
            result.Add(nameof(Configuration.AutosaveMainData));
        }

        if (!Configuration.Options.IsAutosaveTimeTagsAvailable)
        {
            result.Add(nameof(Configuration.AutosaveTimeTags));
        }

        // The directory is hidden unless at least one autosave kind is both available and enabled.
        // For example, data autosave available but switched off, with time tag autosave
        // unavailable, hides it.
        var isAutosaveMainDataAvailable = Configuration.Options.IsAutosaveDataAvailable && Configuration.AutosaveMainData;
        var isAutosaveTimeTagsAvailable = Configuration.Options.IsAutosaveTimeTagsAvailable && Configuration.AutosaveTimeTags;
        if (!isAutosaveMainDataAvailable && !isAutosaveTimeTagsAvailable)
        {
            result.Add(nameof(Configuration.AutosaveDirectory));
        }

        // ReferenceFrequency stays visible only in the Phase display mode, which is relative to it.
        if (Configuration is FrequencyCounterConfiguration counterConfiguration && counterConfiguration.DisplayMode != FrequencyCounterDisplayMode.Phase)
        {
            result.Add(nameof(FrequencyCounterConfiguration.ReferenceFrequency));
        }

        // NominalFrequency is hidden when the relative frequency is traced, which does not use it.
        if (Configuration is FrequencyStabilityConfiguration stabilityConfiguration && stabilityConfiguration.FrequencyTrace == FrequencyTrace.Relative)
        {
            result.Add(nameof(FrequencyStabilityConfiguration.NominalFrequency));
        }

        return result;
    }

    #endregion
}
