/*
 * Runs one time-tagger measurement and keeps its UI state current. Start works on the UI thread:
 * it takes a snapshot of the configuration and of the prerequisite channels from the dependency
 * graph, then hands Run to a worker task. Run starts those channels and builds or reuses the
 * backend objects inside one synchronized group, then polls them until they stop, publishing each
 * DataFrame to CurrentData through the dispatcher and autosaving when due. Stop, Abort, Restart
 * and Delete only set flags or queue an action, and the worker loop reads them. When the task
 * ends, Complete runs on the UI thread: it reports errors, stops the started channels in reverse
 * order, sets the final State and runs any queued post-stop action.
 */
using System.Collections.ObjectModel;
using System.IO.Abstractions;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Extensions;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Collections;
using LorbeLix.Primitives.Interactions;
using ElriVik.TimeTagger;
using Splat;
using static LorbeLix.Foundation.Checker;
using static LorbeLix.Foundation.Context;
using FileSystemExtensions = LorbeLix.Foundation.Extensions.FileSystemExtensions;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Subclasses supply the backend objects in InstantiateBackendMeasurement and turn their output
/// into rows through GetMeasurementData and ExportMainData. This base class owns the run lifecycle,
/// the monitors, autosave and export.
/// </summary>
public abstract class Measurement<TConfiguration, TBackendMeasurement>
    : NotifierPropertyChanged, IMeasurement
    where TConfiguration : Configuration
    where TBackendMeasurement : IteratorBase
{
    #region Fields and Properties

    protected readonly ILogger<Context> _logger = Logger;
    private readonly Graph _graph = Locator.Current.GetService<Graph>();
    private readonly IFileSystem _fileSystem = Locator.Current.GetService<IFileSystem>();
    private readonly TimeProvider _time = Locator.Current.GetService<TimeProvider>();
    private readonly IMessagingInteractions _messaging = Locator.Current.GetService<IMessagingInteractions>();
    /// <summary>
    /// Run schedules autosaves by adding this interval to the previous due time, so saves stay on a
    /// fixed grid from the start of the run.
    /// </summary>
    private readonly TimeSpan _autosaveInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Holds the DirtTracker and Tails subscriptions, so Dispose can end all of them at once.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();

    /// <summary>
    /// Guards the fields that both the UI thread and the worker thread read or write: capture
    /// duration, channel snapshots, current data and the stop, abort, broken and chart flags.
    /// </summary>
    private readonly Lock _propertyLock = new();
    /// <summary>
    /// Serializes GetData, so a refresh on the UI thread and a poll on the worker never read the
    /// backend at the same time.
    /// </summary>
    private readonly Lock _getChartDataLock = new();
    
    public DirtTracker DirtTracker { get; } = new();

    /// <summary>
    /// Filled by InstantiateBackendMeasurement. Run reads element 0 for the capture duration, so
    /// the list must not be empty once a run has started.
    /// </summary>
    protected IReadOnlyList<TBackendMeasurement> BackendMeasurements { get; set; } = [];
    
    /// <summary>
    /// Holds the prerequisite channels that Run started successfully, in start order. Complete
    /// stops them from last to first and empties the list.
    /// </summary>
    private readonly List<IChannelSource> _channelsToStop = [];
    /// <summary>
    /// The configuration Id captured by Start. StopChannel gets the same Id that StartChannel got,
    /// even if the configuration's Id changes during the run.
    /// </summary>
    private string? _configurationIdAtStart;

    private MetaTimeTagger MetaTimeTagger => InstrumentsContext.MetaTimeTagger;
    
    Configuration IMeasurement.Configuration => _configuration;
    private TConfiguration _configuration = null!;
    
    public TConfiguration Configuration => _configuration;

    public string Id => Configuration.NotNull(nameof(Configuration)).Id;

    /// <summary>
    /// Set by StopAndThen and taken exactly once by Complete, which clears it before invoking it.
    /// </summary>
    private Action? _postStopAction;

    public ReadOnlyObservableCollection<Head> Tails => _tails;
    private ReadOnlyObservableCollection<Head> _tails = null!;

    public MeasurementState State
    {
        get => _state;
        // Keeps MetaTimeTagger.ActiveMeasurementCount equal to the number of measurements in
        // Running. Leaving Running decrements it and entering Running increments it; other changes
        // leave it alone. The early return on an equal value means Running to Running never
        // reaches this code. Example: Running to Done takes the count from 1 to 0, and the
        // assertion checks it never goes negative.
        private set
        {
            if (_state == value)
                return;

            if (_state == MeasurementState.Running)
            {
                MetaTimeTagger.ActiveMeasurementCount--;
                ShouldBe(MetaTimeTagger.ActiveMeasurementCount >= 0);
            }
            else if (value == MeasurementState.Running)
            {
                MetaTimeTagger.ActiveMeasurementCount++;
            }
            
            _state = value;
            NotifyPropertyChanged();
        }
    }
    private MeasurementState _state;

    /// <summary>
    /// Written by the worker from BackendMeasurements[0] on each poll and read by the UI, hence the
    /// lock.
    /// </summary>
    public long CaptureDuration
    {
        get { using (_propertyLock.EnterScope()) { return _captureDuration; } }
        private set { using (_propertyLock.EnterScope()) { _captureDuration = value; } }
    }
    private long _captureDuration;

    /// <summary>
    /// Becomes true when Stop is requested a second time while the first request is still pending.
    /// Complete sets it back to false.
    /// </summary>
    public bool IsAbortAvailable
    {
        get => _isAbortAvailable;
        set => NotifyPropertyChanged(ref _isAbortAvailable, value);
    }
    private bool _isAbortAvailable;

    /// <summary>
    /// True once the backend objects exist. Run rebuilds them when it is false, and presentation
    /// changes refresh the data only when it is true.
    /// </summary>
    private bool CanGetChartDataSeries
    {
        get { using (_propertyLock.EnterScope()) { return _canGetChartDataSeries; } }
        set { using (_propertyLock.EnterScope()) { _canGetChartDataSeries = value; } }
    }
    private bool _canGetChartDataSeries;

    
    public MeasurementDescription Description { get; }

    /// <remarks><seealso cref="MonitorChannelsAtStart" /></remarks>
    public ChannelCollectionSnapshot MainChannelsAtStart
    {
        get { using (_propertyLock.EnterScope()) { return _mainChannelsAtStart; } }
        private set { using (_propertyLock.EnterScope()) { _mainChannelsAtStart = value; } }
    }
    private ChannelCollectionSnapshot _mainChannelsAtStart = ChannelCollectionSnapshot.Empty;

    public ChannelCollectionSnapshot MonitorChannelsAtStart
    {
        get { using (_propertyLock.EnterScope()) { return _monitorChannelsAtStart; } }
        private set { using (_propertyLock.EnterScope()) { _monitorChannelsAtStart = value; } }
    }
    private ChannelCollectionSnapshot _monitorChannelsAtStart = ChannelCollectionSnapshot.Empty;

    private bool IsStopRequested
    {
        get { using (_propertyLock.EnterScope()) { return _isStopRequested; } }
        set { using (_propertyLock.EnterScope()) { _isStopRequested = value; } }
    }
    private bool _isStopRequested;

    private bool IsAbortRequested
    {
        get { using (_propertyLock.EnterScope()) { return _isAbortRequested; } }
        set { using (_propertyLock.EnterScope()) { _isAbortRequested = value; } }
    }
    private bool _isAbortRequested;

    private bool IsMeasurementBroken
    {
        get { using (_propertyLock.EnterScope()) { return _isMeasurementBroken; } }
        set { using (_propertyLock.EnterScope()) { _isMeasurementBroken = value; } }
    }
    private bool _isMeasurementBroken;

    /// <summary>
    /// Groups all backend objects of one run on the same tagger. Backend objects and monitors must
    /// be built on SyncedTimeTagger so that they start, stop and clear together.
    /// </summary>
    private SynchronizedMeasurements? _synchronizedMeasurement;
    protected TimeTaggerBase? SyncedTimeTagger => _synchronizedMeasurement?.getTagger();
    private Counter? _counterMonitor;
    private FrequencyCounter? _frequencyCounterMonitor;

    public DataFrame? CurrentData
    {
        get { using (_propertyLock.EnterScope()) { return _currentData; } }

        // Must run on the UI thread because it raises PropertyChanged. The worker reaches it
        // through Dispatcher.Invoke in UpdateCurrentData.
        private set
        {
            ShouldBeOnUiThread();
            using (_propertyLock.EnterScope()) { _currentData = value; }
            NotifyPropertyChanged();
        }
    }
    private DataFrame? _currentData;

    /// <summary>
    /// Start is allowed only while not Running and while the configuration is complete. Both values
    /// are re-evaluated on the main thread.
    /// </summary>
    public IObservable<bool> CanStart
        => this.WhenAnyValue(x => x.State, x => x.Configuration.IsConfigurationComplete)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(tuple => tuple.Item1 != MeasurementState.Running && tuple.Item2);

    public IObservable<bool> CanPause
        => this.WhenAnyValue(x => x.State)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(state => state == MeasurementState.Running);

    /// <summary>
    /// Ignores State, so Restart stays available during a run, when it aborts and starts again.
    /// </summary>
    public IObservable<bool> CanRestart
        => this.WhenAnyValue(x => x.Configuration.IsConfigurationComplete)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(complete => complete);

    /// <summary>
    /// Called on the worker thread in Run, after the synchronized group exists. It must fill
    /// BackendMeasurements with objects built on SyncedTimeTagger.
    /// </summary>
    protected abstract void InstantiateBackendMeasurement();

    /// <summary>
    /// Called under the chart-data lock from either thread. An exception here marks the measurement
    /// broken and requests a stop.
    /// </summary>
    protected abstract IReadOnlyList<MeasurementData> GetMeasurementData();
    protected abstract void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList);

    #endregion

    #region Construction / Destruction

    protected Measurement()
    {
        // Asserts that exactly one construction is in progress in MeasurementFactory at this
        // point.
        ShouldBe(MeasurementFactory.ConstructionInProgressCount == 1);
        
        Description = MeasurementDescription.GetDescription(GetType().Name);
        
        // A change that affects acquisition during a run restarts the measurement if the
        // configuration is complete, and otherwise stops it. When the measurement is not running,
        // the flag stays set, so the next Run sees it and rebuilds the backend objects.
        DirtTracker
            .WhenAnyValue(dirtTracker => dirtTracker.IsAcquisitionAffected)
            .Where(isAcquisitionAffected => isAcquisitionAffected)
            // Always observe on the UI thread to avoid multi-threading bugs related to `ConfigurationBase._dirtCount`.
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ =>
            {
                if (State == MeasurementState.Running)
                {
                    if (Configuration.IsConfigurationComplete)
                        Restart();
                    else
                        Stop();
                }
            })
            .DisposeWith(_cleanup);
        
        // Refreshes CurrentData only if the backend objects exist. The flag is then reset to
        // false, so the next presentation change raises a new true value and fires again.
        DirtTracker
            .WhenAnyValue(dirtTracker => dirtTracker.IsPresentationAffected)
            .Where(isPresentationAffected => isPresentationAffected)
            // Always observe on the UI thread to avoid multi-threading bugs related to `ConfigurationBase._dirtCount`.
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ =>
            {
                if (CanGetChartDataSeries)
                    UpdateCurrentData();
                DirtTracker.IsPresentationAffected = false;
            })
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Binds this measurement to its configuration exactly once, as the assertion requires.
    /// </summary>
    private void Initialize(TConfiguration configuration)
    {
        MustBe(_configuration is null);
        _configuration = configuration.NotNull();
        DirtTracker.Subscribe(_configuration);

        IObservable<IChangeSet<MeasurementChannel>> observable = _configuration.AllChannels.Connect();
        Func<MeasurementChannel, IObservable<(IChannelSource?, int)>> observableSelector =
            measurementChannel => measurementChannel.WhenAnyValue(
                ch => ch.Channel,
                ch => ch.ChannelHeadIndex);
        // Tails shows one Head for every configured channel that has a non-null Channel.
        // AutoRefresh re-runs the filter and the transform whenever a channel's Channel or
        // ChannelHeadIndex changes, so the bound list follows rewiring.
        observable
            .AutoRefreshOnObservable(observableSelector)
            .Filter(measurementChannel => measurementChannel.Channel != null)
            .Transform(measurementChannel => measurementChannel.ToHead(), transformOnRefresh: true)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _tails)
            .Subscribe()
            .DisposeWith(_cleanup);
    }

    #endregion

    public override string ToString()
        => string.Format("{0} [{1}]", _configuration.Name, Description.ApiName);

    private static void ShouldBeOnUiThread()
        => ShouldBe(Application.Current.Dispatcher.CheckAccess());

    /// <summary>
    /// When clearData is true, the synchronized group's accumulated data is cleared before
    /// acquisition starts. Restart uses this.
    /// </summary>
    public void Start(bool clearData = false)
    {
        ShouldBeOnUiThread();
        MustBe(MetaTimeTagger.ReadyToStartMeasurements);
        
        // State.CanStart is the extension check; a running measurement only logs and returns here.
        if (State.CanStart() == false)
        {
            _logger.LogInformation("The measurement is already running.");
            return;
        }

        string configurationIdAtStart = _configuration.Id;
        _configurationIdAtStart = configurationIdAtStart;

        IReadOnlyList<IChannelSource> prerequisiteChannelsAtStart;

        try
        {
            _channelsToStop.Clear();
            // State becomes Running before the graph is queried. Any failure in this block goes to
            // Complete(null, e), which sets Failed and so reverses the active-count increment.
            State = MeasurementState.Running;
            MonitorChannelsAtStart = ChannelCollectionSnapshot.Empty;
            MainChannelsAtStart = ChannelCollectionSnapshot.Empty;

            // A null result means the graph found a cycle. All vertices except the last are taken
            // as prerequisite channels in dependency order. ToList forces the cast, so a vertex
            // that is not an IChannelSource throws here and ends as a start failure.
            var vertexList = _graph.GetSuccessorsInTopologicalOrder(this);
            if (vertexList == null)
                throw new FriendlyException("There seems to be a cyclic dependency.");
            prerequisiteChannelsAtStart = vertexList
                .SkipLast(1)
                .Cast<IChannelSource>()
                .ToList();
            
            // The flags are reset before the worker starts, and the barrier publishes these writes
            // before Task.Run.
            IsStopRequested = false;
            IsAbortRequested = false;
            IsAbortAvailable = false;
            IsMeasurementBroken = false;
            Thread.MemoryBarrier();
        }
        catch (Exception e)
        {
            Complete(null, e);
            return;
        }

        // These values are copied on the UI thread so that the worker uses the settings as they
        // were at Start.
        string measurementName = _configuration.Name;
        bool autosaveData = _configuration.AutosaveMainData;
        string autosaveDirectory = _configuration.AutosaveDirectory;
        var overallTask = Task.Run(() => Run(
            clearData,
            prerequisiteChannelsAtStart,
            configurationIdAtStart,
            measurementName,
            autosaveData,
            autosaveDirectory));

        // Start runs on the UI thread, so the captured synchronization context makes Complete run
        // there as well.
        var completeTask = overallTask.ContinueWith(task => Complete(task, null), TaskScheduler.FromCurrentSynchronizationContext());

        // Set up the abort functionality for when the user quits the program while this measurement is ongoing. Register it on completeTask.
        TasksToWaitOnExit.TryAdd(completeTask, Abort).MustBeTrue();
        completeTask.ContinueWith(task => TasksToWaitOnExit.TryRemove(task, out _).ShouldBeTrue(), TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Called when a measurement completes or when it starts but fails to complete.
    /// </summary>
    private void Complete(Task? task, Exception? exception)
    {
        // Exactly one of the two arguments is set: task after a run, exception after a failed
        // start.
        MustBe(task is null ^ exception is null); // XOR
        ShouldBeOnUiThread();
        
        try
        {
            IsAbortAvailable = false;
            
            var ex = task?.Exception ?? exception;
            if (ex != null)
            {
                // Unwrap single exceptions from aggregate exceptions.
                if (ex is AggregateException aggEx)
                {
                    // A worker exception arrives wrapped in an AggregateException. A single inner
                    // exception is unwrapped so the FriendlyException check below can match it.
                    // Example: Run throws FriendlyException("Cannot start ..."), the task holds an
                    // aggregate with one inner exception, and that inner exception becomes ex.
                    var flatAggEx = aggEx.Flatten();
                    if (flatAggEx?.InnerExceptions is { Count: 1 })
                    {
                        var innerEx = flatAggEx.InnerExceptions[0];
                        if (innerEx != null)
                            ex = innerEx;
                    }
                }
                
                // Handle the exception.
                if (ex is FriendlyException)
                {
                    // Friendly errors are shown as a notification only. All other errors are
                    // logged as critical, with wording that tells a failed run (task set) from a
                    // failed start.
                    string message = $"""
                        '{_configuration.Name}' failed. {ex.Message}
                        """;
                    _messaging.ShowASubtleNotification(message, NotificationSeverity.Error);
                }
                else
                {
                    string coreExceptionMessage = ex.RetellMessage();
                    string message = task != null
                        ? $"""
                        Running the measurement '{_configuration.Name}' failed. {coreExceptionMessage}
                        """
                        : $"""
                        Starting the measurement '{_configuration.Name}' failed. {coreExceptionMessage}
                        """;
                    _logger.LogCritical(ex, "{Message}", message);
                }
            }
            
            // Stop channels like MS processors and time tagger synthesizers.
            for (int i = _channelsToStop.Count - 1; i >= 0; i--)
            {
                // Stops channels in reverse start order. Removing each one leaves the list empty
                // for the next run, even if a later StopChannel throws.
                var channel = _channelsToStop[i];
                _logger.LogDebug("{Name}: stopping...", channel.ToString());
                // Falls back to the current Id when no start Id was recorded.
                channel.StopChannel(_configurationIdAtStart ?? _configuration.Id);
                _channelsToStop.RemoveAt(i);
            }
            
            // Mark the measurement as complete.
            State = ex != null ? MeasurementState.Failed : MeasurementState.Done;
            
            // Execute the post stop action, which can, for example, automatically restart the measurement.
            var postStopAction = _postStopAction;
            // Cleared before the invoke, so an action that starts the measurement again begins
            // with no pending action.
            _postStopAction = null;
            // After a backend error the queued action is dropped, so a Restart or Delete requested
            // earlier does not run.
            if (IsMeasurementBroken)
                Logger.LogInformation("A failed measurement stopped.");
            else
                postStopAction?.Invoke();
        }
        catch (Exception ex)
        {
            // A failure during completion only produces a notification. State may then be left
            // unchanged.
            _messaging.ShowASubtleNotification($"Measurement '{_configuration.Name}' failed to complete. {ex.Message}",
                NotificationSeverity.Error);
        }
    }

    /// <summary>
    /// Runs on the worker thread and blocks with Sleep. The parameters are the snapshots taken by
    /// Start on the UI thread.
    /// </summary>
    private void Run(
        bool clearData,
        IReadOnlyList<IChannelSource> prerequisiteChannelsAtStart,
        string configurationIdAtStart,
        string measurementName,
        bool autosaveData,
        string autosaveDirectory)
    {
        MustBe(!Application.Current.Dispatcher.CheckAccess());
        // The local start time goes into autosave file names.
        var autosaveStart = _time.GetLocalNow();

        // The autosave directory is checked and created before any channel starts, so a bad path
        // fails the run before there is anything to stop.
        if (autosaveData)
            CreateAutosaveDirectory(autosaveDirectory);

        // Start the prerequisites, e.g. time tagger synthesizers and processors.
        Thread.CurrentThread.Name = $"Worker, '{_configuration.Name}'";
        
        // Channels start in dependency order. If one throws, the channels already started are in
        // _channelsToStop, and Complete stops them.
        foreach (var channel in prerequisiteChannelsAtStart)
        {
            if (channel is IProcessor processor)
            {
                var processorConfiguration = processor.Configuration;
                if (processorConfiguration is { IsConfigurationComplete: false })
                    throw new FriendlyException($"Some channels of '{processor.Configuration.Name}' are missing or invalid.");
            }

            _logger.LogDebug("{Name}: starting...", channel.ToString());
            try
            {
                channel.StartChannel(configurationIdAtStart);
            }
            catch (Exception ex)
            {
                throw new FriendlyException($"Cannot start '{channel.DisplayName}'. ({ex.RetellMessage()})", ex);
            }
            
            // A channel is added only after it has started successfully, so Complete never stops a
            // channel that did not start.
            _channelsToStop.Add(channel);
        }

        // Start the measurement's backend.
        var channelGroupsAtStart = _configuration.ChannelGroups.Items;
        // Main channels are flattened across the channel groups, in group order and then channel
        // order within each group.
        var mainChannelsAtStart = channelGroupsAtStart
            .SelectMany(group => group.Channels.Items)
            .ToArray();

        MainChannelsAtStart = new ChannelCollectionSnapshot(mainChannelsAtStart);
        // The monitor snapshot is built from the main snapshot, so the monitor columns line up
        // with the main channel descriptions used in ExportCounterMonitorData.
        MonitorChannelsAtStart = new ChannelCollectionSnapshot(MainChannelsAtStart);

        // The backend is rebuilt when it does not exist yet, when acquisition settings have
        // changed, or for the type named FileWriterMeasurement. Otherwise the existing objects are
        // reused, so data keeps accumulating across Start calls unless clearData is true.
        if (CanGetChartDataSeries == false || DirtTracker.IsAcquisitionAffected || GetType().Name == "FileWriterMeasurement")
        {
            // Set to false first, so the presentation handler skips refreshes while the objects
            // are disposed and created again.
            CanGetChartDataSeries = false;
            CaptureDuration = 0;
            foreach (var backendMeasurement in BackendMeasurements)
                backendMeasurement.Dispose();
            _counterMonitor?.Dispose();
            _frequencyCounterMonitor?.Dispose();
            _synchronizedMeasurement?.Dispose();

            MustBe(MetaTimeTagger.Device != null);
            
            _synchronizedMeasurement = new SynchronizedMeasurements(MetaTimeTagger.Device);
            InstantiateBackendMeasurement();
            // Monitors are created only when the chart feature matrix reports a default subchart
            // for this type.
            if (ChartFeatureMatrix.IsFeatureAvailable(GetType(), ChartFeature.DefaultSubchart))
            {
                _counterMonitor = CreateCounterMonitorBackendMeasurement();
                _frequencyCounterMonitor = CreateFrequencyCounterMonitorBackendMeasurement();
            }
            CanGetChartDataSeries = true;
        }
        if (clearData)
            _synchronizedMeasurement.clear();
        // Cleared after the rebuild, so the acquisition handler and the next Run treat the current
        // settings as applied.
        DirtTracker.IsAcquisitionAffected = false;

        var runMode = _configuration.RunMode;
        // The same picosecond limit as Duration.Picoseconds in the monitor factories below.
        var startForDuration = _configuration.StartForDuration.Value;
        // The first autosave falls one interval after the start of acquisition.
        var timestampToAutosaveNext = _time.GetUtcNow() + _autosaveInterval;
        // The path is chosen lazily on the first save and reused, so one run writes one file.
        string? autosaveFilepath = null;
        switch (runMode)
        {
            case RunMode.Continuous:
            case RunMode.Single:
                // Continuous passes null, meaning no limit. Single passes StartForDuration, and
                // the group stops by itself when that limit is reached.
                long? captureDurationLimit = runMode == RunMode.Continuous ? null : startForDuration;
                _logger.LogDebug("{Name}: starting...", _configuration.Name);
                _synchronizedMeasurement.startUniversal(captureDurationLimit);

                // Each pass updates the duration, publishes data and autosaves if due. It then
                // either calls stop or sleeps for UpdateInterval. After stop, isRunning is checked
                // again, and the loop ends once the group has halted.
                while (_synchronizedMeasurement.isRunning())
                {
                    CaptureDuration = BackendMeasurements[0].getCaptureDuration();
                    UpdateCurrentData();

                    // Autosave, if due.
                    if (autosaveData && timestampToAutosaveNext <= _time.GetUtcNow())
                    {
                        autosaveFilepath ??= GetAutosaveFilepath(autosaveDirectory, measurementName, autosaveStart);
                        AutosaveMainData(autosaveFilepath);
                        // Example: a start at t=0 makes the first save due at 60 s. If the pass
                        // that saves runs at 75 s, the next save is due at 120 s, not 135 s.
                        timestampToAutosaveNext += _autosaveInterval;
                    }

                    // Stop, if requested.
                    if (IsStopRequested)
                    {
                        _logger.LogDebug("{Name}: stopping...", _configuration.Name);
                        _synchronizedMeasurement.stop();
                    }
                    else
                    {
                        Thread.Sleep(_configuration.UpdateInterval!.Value);
                    }
                }
                CaptureDuration = BackendMeasurements[0].getCaptureDuration();

                // An abort skips the final data update and the final autosave.
                if (IsAbortRequested)
                    break;

                UpdateCurrentData();

                if (autosaveData)
                {
                    autosaveFilepath ??= GetAutosaveFilepath(autosaveDirectory, measurementName, autosaveStart);
                    AutosaveMainData(autosaveFilepath);
                }

                break;

            case RunMode.RepeatedSingle:
                _logger.LogDebug("{Name}: starting...", _configuration.Name);
                // Each repetition is numbered from 1. The number goes into the file name, so every
                // repetition gets its own file.
                int repetitionCount = 1;
                _synchronizedMeasurement.startFor(startForDuration);
                
                while (true)
                {
                    while (_synchronizedMeasurement.isRunning())
                    {
                        CaptureDuration = BackendMeasurements[0].getCaptureDuration();

                        // Autosave, if due.
                        if (autosaveData && timestampToAutosaveNext <= _time.GetUtcNow())
                        {
                            autosaveFilepath ??= GetAutosaveFilepath(autosaveDirectory, measurementName, autosaveStart, repetitionCount);
                            // This inner loop does not publish CurrentData, so an autosave during
                            // a repetition builds fresh data with GetData. The save is skipped
                            // when there is no measurement data.
                            var data = GetData();
                            if (data?.MeasurementData != null)
                                AutosaveMainData(autosaveFilepath, data.MeasurementData);
                            timestampToAutosaveNext += _autosaveInterval;
                        }

                        // Stop, if requested.
                        if (IsStopRequested)
                        {
                            _logger.LogDebug("{Name}: stopping...", _configuration.Name);
                            _synchronizedMeasurement.stop();
                        }
                        else
                        {
                            // Polls every 100 ms here, instead of using UpdateInterval.
                            Thread.Sleep(100);
                        }
                    }

                    CaptureDuration = BackendMeasurements[0].getCaptureDuration();
                    // A stop or abort ends the whole repeated run. The current repetition gets no
                    // final update and no final save.
                    if (IsAbortRequested || IsStopRequested)
                        return;

                    UpdateCurrentData();
                    if (autosaveData)
                    {
                        autosaveFilepath ??= GetAutosaveFilepath(autosaveDirectory, measurementName, autosaveStart, repetitionCount);
                        AutosaveMainData(autosaveFilepath);

                        // The timer and the path are reset after each repetition. Example:
                        // repetition 1 saves to a name with 1, the path becomes null, and the
                        // first save of repetition 2 builds a new name with 2.
                        timestampToAutosaveNext = _time.GetUtcNow() + _autosaveInterval;
                        autosaveFilepath = null;
                    }
                    ++repetitionCount;
                    _synchronizedMeasurement.startFor(startForDuration);
                }

            // Reached only for a RunMode that no case handles.
            default:
                throw NewWrongPlaceException();
        }
    }

    /// <summary>
    /// Requests a stop with no abort and no follow-up action.
    /// </summary>
    public void Stop() => StopAndThen(false, null);

    /// <summary>
    /// Sets the abort flag and aborts every backend object and monitor. The worker loop then ends,
    /// and GetData stops replacing CurrentData.
    /// </summary>
    public void Abort()
    {
        IsAbortRequested = true;
        foreach (var backendMeasurement in BackendMeasurements)
            backendMeasurement.abort();
        _counterMonitor?.abort();
        _frequencyCounterMonitor?.abort();
    }
    
    /// <summary>
    /// A second plain stop while one is pending only makes IsAbortAvailable true. The post-stop
    /// action replaces any earlier one, and the worker sees IsStopRequested on its next poll.
    /// </summary>
    private void StopAndThen(bool requestAbort, Action? postStopAction)
    {
        ShouldBeOnUiThread();
        ShouldBe(_synchronizedMeasurement is not null);

        if (IsStopRequested && !requestAbort)
        {
            IsAbortAvailable = true;
            _logger.LogInformation("Measurement is being stopped. Please wait.");
        }
        _postStopAction = postStopAction;
        IsStopRequested = true;
        if (requestAbort)
            Abort();
    }

    /// <summary>
    /// A stopped measurement starts at once with cleared data. A running one is aborted, and
    /// Start(true) is queued for Complete, which drops it if the measurement broke.
    /// </summary>
    public void Restart()
    {
        ShouldBeOnUiThread();
        
        if (State != MeasurementState.Running)
            Start(true);
        else
            StopAndThen(true, () => Start(true));
    }

    /// <summary>
    /// Deleting a running measurement aborts it first, and removal happens in Complete.
    /// </summary>
    public void Delete()
    {
        ShouldBeOnUiThread();

        if (State != MeasurementState.Running)
            DeleteInternal();
        else
            StopAndThen(true, DeleteInternal);
    }

    private void DeleteInternal()
    {
        ShouldBeOnUiThread();

        try
        {
            // Marks the configuration closed and removes this measurement from the storage pool.
            // Failures only produce a notification.
            _configuration.IsOpen = false;
            Locator.Current.GetService<MeasurementStorage>().RemoveFromPool(this);
            _messaging.ShowASubtleNotification($"{_configuration.Name} deleted.");
        }
        catch (Exception ex)
        {
            _messaging.ShowASubtleNotification($"Error deleting '{_configuration.Name}'. {ex.Message}", NotificationSeverity.Error);
        }
    }

    /// <summary>
    /// The capture span is StartForDuration, or one minute for Continuous. Bin count = ceil(span /
    /// 20 s), clamped to 100..100000, and bin width = ceil(span / count). Example: one minute is
    /// 6e13 ps, which gives ceil(3) = 3, clamped up to 100 bins of 6e11 ps each.
    /// </summary>
    private Counter CreateCounterMonitorBackendMeasurement()
    {
        var captureDurationLimit = _configuration.RunMode != RunMode.Continuous
            ? (long)_configuration.StartForDuration
            : Duration.FromMinutes(1).Picoseconds;

        long binWidthLimit = Duration.FromSeconds(20).Picoseconds;
        int binCount = (int)long.Max(100, long.Min(100_000,
            (captureDurationLimit + binWidthLimit - 1) / binWidthLimit));
        // The variable is reused to hold the actual bin width, which covers the span with binCount
        // bins.
        binWidthLimit = (captureDurationLimit + binCount - 1) / binCount;
        var chIndexes = MonitorChannelsAtStart.Select(ch => ch.BackendChannelNumber).ToArray();

        var counterMonitor = new Counter(SyncedTimeTagger!, chIndexes, binWidthLimit, binCount);
        return counterMonitor;
    }

    /// <summary>
    /// Uses a fixed 20 s gate and blind time, with the same clamped bin count as the counter
    /// monitor. Example: a one-minute span gives 3, which is raised to 100.
    /// </summary>
    private FrequencyCounter CreateFrequencyCounterMonitorBackendMeasurement()
    {
        var captureDurationLimit = _configuration.RunMode != RunMode.Continuous
            ? (long)_configuration.StartForDuration
            : Duration.FromMinutes(1).Picoseconds;

        Duration blindTime = Duration.FromSeconds(20);
        Duration gateTime = Duration.FromSeconds(20);
        int binCount = (int)long.Max(100, long.Min(100_000,
            (captureDurationLimit + gateTime.Picoseconds - 1) / gateTime.Picoseconds));
        var chIndexes = MonitorChannelsAtStart.Select(ch => ch.BackendChannelNumber).ToArray();

        var counterMonitor = new FrequencyCounter(SyncedTimeTagger!, chIndexes, blindTime.Picoseconds,
            gateTime.Picoseconds, binCount);
        return counterMonitor;
    }

    /// <summary>Updates <see cref="CurrentData"/>.</summary>
    private void UpdateCurrentData()
    {
        // Dispatcher.Invoke blocks the worker until the UI thread has assigned the value. Called
        // on the UI thread, it runs inline.
        var data = GetData();
        Application.Current.Dispatcher.Invoke(() => CurrentData = data);
    }

    /// <summary>Builds a <see cref="DataFrame"/> from the backend. Sets <see cref="IsMeasurementBroken"/> on failure.</summary>
    private DataFrame GetData()
    {
        // Under the lock, a broken or aborting measurement returns the last published frame
        // unchanged. A frame built while an abort arrives is discarded for the same reason.
        Exception? exception = default;
        DataFrame? result;

        using (_getChartDataLock.EnterScope())
        {
            if (IsMeasurementBroken || IsAbortRequested)
                return CurrentData!;

            try
            {
                var measurementData = GetMeasurementData();
                var monitorData = GetMonitorDataObjects();

                result = new DataFrame
                {
                    MeasurementData = measurementData,
                    MonitorBackendData = monitorData
                };
                if (IsAbortRequested)
                    result = CurrentData;
            }
            catch (Exception ex)
            {
                // Marks the measurement broken, so later calls return the old frame and Complete
                // drops any queued action.
                exception = ex;
                result = null;
                IsMeasurementBroken = true;
            }
        }

        if (exception != null)
        {
            _logger.LogError(exception, "Error in {MeasurementType} during get data.", GetType().Name);
            // If a backend object is still running, the loop in Run is asked to stop. Otherwise
            // the error is only reported.
            if (BackendMeasurements.Any(bm => bm.isRunning()))
            {
                _messaging.ShowASubtleNotification(
                    $"""
                    Stopping a measurement due to an error...
                    ({exception.Message})
                    """,
                    NotificationSeverity.Error,
                    timeoutInMilliseconds: 5000);
                IsStopRequested = true;
            }
            else
            {
                _messaging.ShowASubtleNotification(
                    $"""
                    A measurement stopped due to an error.
                    ({exception.Message})
                    """,
                    NotificationSeverity.Error,
                    timeoutInMilliseconds: 5000);
            }
        }

        return result;
    }

    private void CreateAutosaveDirectory(string path)
    {
        // Rejects empty and relative paths with friendly messages, then creates the directory and
        // any missing parents.
        if (string.IsNullOrWhiteSpace(path))
            throw new FriendlyException("The autosave directory is not set.");
        if (!_fileSystem.Path.IsPathFullyQualified(path))
            throw new FriendlyException("The autosave directory must be a full directory path (rooted).");
        
        _fileSystem.Directory.CreateDirectory(path);
    }

    private string GetAutosaveFilepath(
        string directory,
        string measurementName,
        DateTimeOffset measurementStartTime,
        int? repetitionCount = null)
    {
        // The name is built from the measurement name, the start time and the optional repetition
        // number. EnsureUniqueFilepath keeps an existing file from being overwritten.
        string defaultName = Exporter.CreateDefaultExportFilename(
            measurementName,
            measurementStartTime,
            null,
            repetitionCount);
        string filepath = _fileSystem.Path.Combine(directory, defaultName);
        filepath = FileSystemExtensions.EnsureUniqueFilepath(_fileSystem, filepath);
        return filepath;
    }

    /// <summary>
    /// Exports whatever was last published. It throws a friendly error when nothing has been
    /// published yet.
    /// </summary>
    public void ExportMainData(string filepath)
    {
        if (CurrentData == null)
            throw new FriendlyException("There are no data to export.");
        
        using var writer = new InvariantStreamWriter(filepath);
        ExportMainData(writer, CurrentData.MeasurementData);
    }

    private void AutosaveMainData(string filepath)
    {
        // In the Continuous and Single loops UpdateCurrentData runs just before this, so
        // CurrentData is expected to be set.
        var measurementData = CurrentData?.MeasurementData;
        if (measurementData == null)
        {
            ShouldNotBeHere();
            return;
        }

        AutosaveMainData(filepath, measurementData);
    }

    private void AutosaveMainData(string filepath, IReadOnlyList<MeasurementData> backendData)
    {
        try
        {
            _fileSystem.SafeWriteFile(filepath, stream =>
            {
                using var writer = new InvariantStreamWriter(stream);
                ExportMainData(writer, backendData);
            });
        }
        catch (Exception ex)
        {
            // File-system and permission errors only produce a warning, so a failed autosave does
            // not end the measurement. Any other exception fails the assertion.
            if (ex is IOException or SecurityException or UnauthorizedAccessException)
                _messaging.ShowASubtleNotification($"Autosave to file {filepath} failed due to: {ex.Message}", NotificationSeverity.Warning);
            else
                ShouldNotBeHere(ex);
        }
    }

    public void ExportMonitorData(string filepath)
    {
        var monitorData = CurrentData?.MonitorBackendData;
        if (monitorData == null)
            throw new FriendlyException("There are no data to export.");
        
        using var writer = new InvariantStreamWriter(filepath);
        ExportMonitorData(writer, monitorData);
    }

    /// <summary>
    /// Expects the two-item tuple from GetMonitorDataObjects: counter data first, frequency data
    /// second. Overrides can handle other shapes.
    /// </summary>
    protected virtual void ExportMonitorData(InvariantStreamWriter writer, object monitorBackendData)
    {
        if (monitorBackendData is not ITuple { Length: 2 } monitorTuple
            || monitorTuple[0] is not CounterData counterMonitorData
            || monitorTuple[1] is not FrequencyCounterData frequencyMonitorData)
        {
            ShouldNotBeHere();
            return;
        }

        ExportCounterMonitorData(writer, (counterMonitorData, frequencyMonitorData));
    }

    private void ExportCounterMonitorData(
        InvariantStreamWriter writer,
        (CounterData counterData, FrequencyCounterData frequencyCounterData) dataObject)
    {
        // The first column is time, followed by one column per monitor channel for count rate and
        // then one per channel for frequency. Channel names come from MainChannelsAtStart by
        // index.
        var header = new List<string> { "Time (ps)" };
        {
            var d = header;
            var variableNames = new[]
            {
                "Count rate (counts/s)",
                "Frequency (Hz)"
            };
            for (int i = 0; i < variableNames.Length; i++)
            {
                var variableName = variableNames[i];
                for (int j = 0; j < MonitorChannelsAtStart.Count; ++j)
                    d.Add($"{variableName}, channel {MainChannelsAtStart.GetChannelDescription(j)}");
            }

            var time = dataObject.counterData.getTime();
            var counts = dataObject.counterData.getDataNormalized();
            var frequencies = dataObject.frequencyCounterData.getFrequency();
            // Columns are bins, and both tables are cut to the shorter one. Example: counts 2×100
            // and frequencies 2×98 make counts 2×98 and time its first 98 values. Rows also come
            // from the other array.
            if (counts.GetLength(1) != frequencies.GetLength(1))
            {
                if (counts.GetLength(1) > frequencies.GetLength(1))
                {
                    counts = TruncateArray(counts, frequencies.GetLength(0), frequencies.GetLength(1));
                    time = time.Take(frequencies.GetLength(1)).ToArray();
                }
                else
                {
                    frequencies = TruncateArray(frequencies, counts.GetLength(0), counts.GetLength(1));
                }
            }

            Exporter.ExportTable(writer, d, [time, counts, frequencies]);
        }
    }
    
    /// <summary>
    /// Copies the top-left rows × cols block. Both sizes must lie within the source array.
    /// </summary>
    private double[,] TruncateArray(double[,] array, int rows, int cols)
    {
        double[,] result = new double[rows, cols];
        for (int i = 0; i < rows; ++i)
            for (int j = 0; j < cols; ++j)
                result[i, j] = array[i, j];
        return result;
    }

    /// <summary>
    /// Default monitor data is a tuple of the counter and frequency results, in the order
    /// ExportMonitorData expects.
    /// </summary>
    protected virtual object GetMonitorDataObjects()
        => (_counterMonitor!.getDataObject(), _frequencyCounterMonitor!.getDataObject());

    public virtual void Dispose()
    {
        // Subscriptions end first, so configuration changes cannot trigger a restart or refresh
        // while the backend objects are disposed.
        DirtTracker.Unsubscribe();
        _cleanup.Dispose();
        foreach (var backendMeasurement in BackendMeasurements)
            backendMeasurement.Dispose();
        _counterMonitor?.Dispose();
        _frequencyCounterMonitor?.Dispose();
        _synchronizedMeasurement?.Dispose();
        Configuration.Dispose();
    }
}
