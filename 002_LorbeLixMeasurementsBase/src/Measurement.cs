/*
 * Runs one measurement's lifecycle on a time tagger. Start, on the UI thread, marks the state
 * Running, collects the prerequisite channels from the graph and hands the work to Run on a
 * task-pool worker. Complete then runs back on the UI thread: it stops those channels in reverse
 * order, sets the final state and invokes any queued post-stop action. Run rebuilds the backend
 * iterators inside one SynchronizedMeasurements group only when needed, then polls it, pushes
 * snapshots into CurrentData, autosaves on a 60-second cadence and reports file-writer status.
 * Stop, Abort, Restart and Delete reach the worker only through lock-guarded flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Extensions;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base.Fitting;
using LorbeLix.Measurements.Base.FileWriterMonitor;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using ElriVik.TimeTagger;
using IteratorBase = ElriVik.TimeTagger.IteratorBase;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Subclasses create their iterators in InstantiateBackendMeasurement and read them in
/// GetMeasurementData. The polling loops in Run read BackendMeasurements[0] for the capture
/// duration, so that list is indexed without a count check.
/// </summary>
public abstract class Measurement<TConfiguration, TBackendMeasurement> :
    NotifierPropertyChanged, IMeasurement, IDisposable
    where TConfiguration : Configuration
    where TBackendMeasurement : IteratorBase
{
    /// <summary>
    /// An action to be executed after the measurement has been stopped, e.g. to start another measurement.
    /// </summary>
    private Action? _postStopAction;

    /// <summary>
    /// Set exactly once by Initialize. The public Configuration property returns it without a null
    /// check.
    /// </summary>
    private TConfiguration? _configuration;

    /// <summary>
    /// Written only through the State setter, which keeps the shared active-measurement count in
    /// step with transitions into and out of Running.
    /// </summary>
    private MeasurementState _state;

    private long _captureDuration;

    private bool _isAbortAvailable;

    private bool _canGetChartDataSeries;

    private bool _isStopRequested;

    private bool _isAbortRequested;

    private bool _isMeasurementBroken;

    /// <summary>
    /// Groups every iterator, monitor and file writer so they start, stop and clear together. It is
    /// replaced in Run whenever the backend is rebuilt, and its tagger is what SyncedTimeTagger
    /// hands to new iterators.
    /// </summary>
    private SynchronizedMeasurements? _synchronizedMeasurement;

    /// <summary>
    /// Created only when the type supports the default subchart. GetMonitorDataObjects dereferences
    /// it with the null-forgiving operator.
    /// </summary>
    private Counter? _counterMonitor;

    private FrequencyCounter? _frequencyCounterMonitor;

    /// <summary>
    /// Raw time-tag writer for the current autosave session. It survives resumed continuous runs
    /// until EndAutosaveSession disposes it and sets it to null.
    /// </summary>
    private FileWriter? _timeTagFileWriter;

    /// <summary>
    /// Path root of the autosave directory, passed into each FileWriterStatus.
    /// </summary>
    private string? _autosaveFileWriterDriveRoot;

    /// <summary>
    /// Reset when a new writer is created, so the unexpected-stop notification appears at most once
    /// per writer.
    /// </summary>
    private bool _timeTagFileWriterUnexpectedStopReported;

    /// <summary>
    /// Start time of the current autosave session; null makes Run take a fresh local timestamp.
    /// Every autosave file name in a session shares this value.
    /// </summary>
    private DateTimeOffset? _measurementStartTime;

    /// <summary>
    /// Reused by each periodic autosave so the same file is rewritten. It is set back to null to
    /// begin a new file, after each interval or when the session ends.
    /// </summary>
    private string? _autosaveMainDataFilepath;

    protected readonly ILogger<Context> _logger = Context.Logger;

    /// <summary>
    /// Queried in Start for this measurement's successors, from which the prerequisite channels are
    /// derived.
    /// </summary>
    private readonly Graph _graph = Locator.Current.GetService<Graph>();

    protected readonly IFileSystem _fileSystem = Locator.Current.GetService<IFileSystem>();

    private readonly TimeProvider _time = Locator.Current.GetService<TimeProvider>();

    private readonly IMessagingInteractions _messaging = Locator.Current.GetService<IMessagingInteractions>();

    /// <summary>
    /// Shared instrument wrapper. Its ActiveMeasurementCount is changed only by the State setter.
    /// </summary>
    private static MetaTimeTagger MetaTimeTagger => InstrumentsContext.MetaTimeTagger;

    private readonly TimeSpan _autosaveInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Holds the subscriptions made in the constructor; disposed in Dispose.
    /// </summary>
    private readonly System.Reactive.Disposables.CompositeDisposable _cleanup = [];

    private FileWriterMonitor.FileWriterStatus? _fileWriterStatus;

    /// <summary>
    /// Written under _getChartDataLock, so GetData cannot begin reading iterators once Dispose has
    /// set it.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Called on the worker thread while CanGetChartDataSeries is false, right after a new
    /// SynchronizedMeasurements has been created and before any monitor is built.
    /// </summary>
    protected abstract void InstantiateBackendMeasurement();

    /// <summary>
    /// Called from GetData while _getChartDataLock is held, from the worker or a task-pool thread.
    /// Any exception it throws marks the measurement broken.
    /// </summary>
    protected abstract IReadOnlyList<MeasurementData> GetMeasurementData();

    /// <summary>
    /// Writes the main data table. Both the manual export and autosave use it, with the same
    /// data-list shape.
    /// </summary>
    protected abstract void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList);

    Configuration IMeasurement.Configuration => _configuration;

    public TConfiguration Configuration => _configuration;
    /// <summary>
    /// Fails through NotNull if the configuration has not been set yet.
    /// </summary>
    public string Id => Configuration.NotNull(nameof(Configuration)).Id;

    public IReadOnlyList<Head> GetTails()
    {
        return Configuration.GetTails();
    }

    public IReadOnlyList<Head> GetHeads()
    {
        return [];
    }

    public MeasurementState State
    {
        get => _state;
        private set
        {
            // Assigning the same value is a no-op, so the active count is never adjusted twice for
            // one transition.
            if (_state == value) return;
            // Leaving Running decrements the count and entering it increments it. For example,
            // Running→Completed gives −1, Completed→Running gives +1, and Failed→Completed leaves
            // the count unchanged.
            if (_state == MeasurementState.Running)
            {
                MetaTimeTagger.ActiveMeasurementCount--;
                Checker.ShouldBe(MetaTimeTagger.ActiveMeasurementCount >= 0);
            }
            else if (value == MeasurementState.Running)
            {
                MetaTimeTagger.ActiveMeasurementCount++;
            }

            _state = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// The capture duration of the backend measurement in picoseconds.
    /// </summary>
    public long CaptureDuration
    {
        get
        {
            // Written by the worker during polling and read from other threads, hence the lock
            // around a plain long.
            using (_propertyLock.EnterScope())
            {
                return _captureDuration;
            }
        }
        private set
        {
            using (_propertyLock.EnterScope())
            {
                _captureDuration = value;
            }
        }
    }

    public bool IsAbortAvailable
    {
        get => _isAbortAvailable;
        // Becomes true only when a stop is requested a second time while a stop is already
        // pending. Complete and Start reset it.
        set => this.NotifyPropertyChanged(ref _isAbortAvailable, value);
    }

    /// <summary>
    /// True if the backend measurements exist and their data can be read.
    /// </summary>
    private bool CanGetChartDataSeries
    {
        get
        {
            using (_propertyLock.EnterScope())
            {
                return _canGetChartDataSeries;
            }
        }
        set
        {
            using (_propertyLock.EnterScope())
            {
                _canGetChartDataSeries = value;
            }
        }
    }

    /// <summary>
    /// Looked up by the runtime type name, so every concrete subclass gets its own description.
    /// </summary>
    public MeasurementDescription Description { get; }
    
    /// <summary>
    /// Snapshot of the main channels at <see cref="Start"/>.
    /// </summary>
    public ChannelCollectionSnapshot MainChannelsAtStart
    {
        get
        {
            using (_propertyLock.EnterScope())
            {
                return _mainChannelsAtStart;
            }
        }
        private set
        {
            using (_propertyLock.EnterScope())
            {
                _mainChannelsAtStart = value;
            }
        }
    }
    
    /// <summary>
    /// Snapshot of the monitored channels at <see cref="Start"/>.
    /// </summary>
    public ChannelCollectionSnapshot MonitorChannelsAtStart
    {
        get
        {
            using (_propertyLock.EnterScope())
            {
                return _monitorChannelsAtStart;
            }
        }
        private set
        {
            using (_propertyLock.EnterScope())
            {
                _monitorChannelsAtStart = value;
            }
        }
    }

    /// <summary>
    /// Its IsAcquisitionAffected flag triggers a restart or stop in the constructor's pipeline and
    /// forces a backend rebuild in Run. Its PresentationAffected signal only refreshes data.
    /// </summary>
    public DirtTracker DirtTracker { get; } = new();

    /// <summary>
    /// Guards the small fields shared by the UI thread and the worker. It is held only for a single
    /// read or write, never across calls.
    /// </summary>
    private readonly Lock _propertyLock = new();

    protected IReadOnlyList<TBackendMeasurement> BackendMeasurements { get; set; } = [];

    private bool IsStopRequested
    {
        get
        {
            using (_propertyLock.EnterScope())
            {
                return _isStopRequested;
            }
        }
        set
        {
            using (_propertyLock.EnterScope())
            {
                _isStopRequested = value;
            }
        }
    }

    private bool IsAbortRequested
    {
        get
        {
            using (_propertyLock.EnterScope())
            {
                return _isAbortRequested;
            }
        }
        set
        {
            using (_propertyLock.EnterScope())
            {
                _isAbortRequested = value;
            }
        }
    }

    private bool IsMeasurementBroken
    {
        get
        {
            using (_propertyLock.EnterScope())
            {
                return _isMeasurementBroken;
            }
        }
        set
        {
            using (_propertyLock.EnterScope())
            {
                _isMeasurementBroken = value;
            }
        }
    }

    /// <summary>
    /// The worker appends each prerequisite in Run only after it starts successfully. Complete
    /// empties the list on the UI thread, and because Complete is a continuation of the worker
    /// task, the two never overlap.
    /// </summary>
    private readonly List<IChannelSource> _channelsToStop = [];
    private string? _configurationIdAtStart;
    
    private ChannelCollectionSnapshot _mainChannelsAtStart = ChannelCollectionSnapshot.Empty;
    private ChannelCollectionSnapshot _monitorChannelsAtStart = ChannelCollectionSnapshot.Empty;
    
    public FileWriterStatus? FileWriterStatus
    {
        get
        {
            using (_propertyLock.EnterScope())
            {
                return _fileWriterStatus;
            }
        }
        private set
        {
            using (_propertyLock.EnterScope())
            {
                // Skips the notification when the new status is Equal to the current one, since
                // the polling loops assign a status on every tick.
                if (Equals(_fileWriterStatus, value)) return;
                _fileWriterStatus = value;
            }

            // Raised outside the lock so that handlers reading FileWriterStatus cannot contend
            // with the lock being held.
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Null until Run creates the first synchronized group.
    /// </summary>
    protected TimeTaggerBase? SyncedTimeTagger => _synchronizedMeasurement?.getTagger();

    /// <summary>
    /// Serializes GetData against the disposed flag set in Dispose.
    /// </summary>
    private readonly Lock _getChartDataLock = new();

    private DataFrame? _currentData;

    protected FittingTracker FittingTracker { get; }

    protected Measurement()
    {
        // The factory's counter must be exactly one, so instances are expected to be built only
        // through MeasurementFactory.
        Checker.ShouldBe(MeasurementFactory.ConstructionInProgressCount == 1);
        FittingTracker = new FittingTracker(Locator.Current.GetService<FittingModels>(), _time);

        // The file-writer status is cleared whenever the measurement leaves Running, so the UI
        // never shows a stale writer size.
        this.WhenAnyValue(x => x.State)
            .Where(state => state != MeasurementState.Running)
            .Subscribe(_ => FileWriterStatus = null)
            .DisposeWith(_cleanup);

        Description = MeasurementDescription.GetDescription(GetType().Name);
        // An acquisition-relevant setting changed during a run: a complete configuration restarts
        // with cleared data, an incomplete one just stops. This is observed on the main thread
        // because Restart and Stop assert the UI thread.
        this.DirtTracker.WhenAnyValue(dirtTracker => dirtTracker.IsAcquisitionAffected)
            .Where(isAcquisitionAffected => isAcquisitionAffected)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => 
            {
                if (State == MeasurementState.Running)
                {
                    if (Configuration.IsConfigurationComplete)
                    {
                        Restart();
                    }
                    else
                    {
                        Stop();
                    }
                }
            })
            .DisposeWith(_cleanup);

        // A presentation-only change drops fits and re-reads data on the task pool without
        // touching acquisition. The guard skips the re-read before the first run and while Run is
        // rebuilding the backend.
        this.DirtTracker.PresentationAffected
            .ObserveLatestOn(RxSchedulers.TaskpoolScheduler)
            .Subscribe(_ =>
            {
                FittingTracker.Invalidate();
                if (CanGetChartDataSeries)
                {
                    UpdateCurrentData();
                }
            })
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// MustBe fails if a configuration is already set. Subscribing the dirt tracker to the
    /// configuration makes edits feed the two pipelines built in the constructor.
    /// </summary>
    private void Initialize(TConfiguration configuration)
    {
        Checker.MustBe(_configuration is null);
        _configuration = configuration.NotNull();
        DirtTracker.Subscribe(_configuration!);
    }

    public override string ToString()
    {
        return Configuration.Name + " [" + Description.ApiName + "]";
    }

    private static void ShouldBeOnUiThread()
    {
        Checker.ShouldBe(Application.Current.Dispatcher.CheckAccess());
    }

    /// <summary>
    /// The setter asserts the UI thread. The worker reaches it through Dispatcher.Invoke in
    /// UpdateCurrentData, while readers on any thread go through the lock.
    /// </summary>
    public DataFrame? CurrentData
    {
        get
        {
            using (_propertyLock.EnterScope())
            {
                return _currentData;
            }
        }
        private set
        {
            ShouldBeOnUiThread();
            using (_propertyLock.EnterScope())
            {
                _currentData = value;
            }

            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Start is allowed when not running and the configuration is complete. Values are delivered on
    /// the main thread for command binding.
    /// </summary>
    public IObservable<bool> CanStart =>
        this.WhenAnyValue(x => x.State, x => x.Configuration.IsConfigurationComplete)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(tuple => tuple.Item1 != MeasurementState.Running && tuple.Item2);

    public IObservable<bool> CanPause =>
        this.WhenAnyValue(x => x.State)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(state => state == MeasurementState.Running);

    /// <summary>
    /// Restart depends only on completeness, because Restart handles both the running and the
    /// stopped case.
    /// </summary>
    public IObservable<bool> CanRestart =>
        this.WhenAnyValue(x => x.Configuration.IsConfigurationComplete)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(complete => complete);

    /// <summary>
    /// Starts the measurement on a background thread and returns immediately.
    /// If the measurement is already running, this method has no effect.
    /// </summary>
    public void Start(bool clearData = false)
    {
        ShouldBeOnUiThread();
        
        // The instrument must be ready; a hard check, not a soft assertion.
        Checker.MustBe(MetaTimeTagger.ReadyToStartMeasurements);

        // Calling Start while the state does not allow it only logs and returns, so a repeated
        // press does nothing.
        if (!State.CanStart())
        {
            _logger.LogInformation("The measurement is already running.");
            return;
        }

        string configurationIdAtStart = Configuration.Id;
        _configurationIdAtStart = configurationIdAtStart;
        
        Task completeTask;
        TaskScheduler postWork;
        IReadOnlyList<IChannelSource> prerequisiteChannelsAtStart;
        try
        {
            _channelsToStop.Clear();
            // Running is set first so the active count rises immediately. If anything below
            // throws, Complete sets Failed, which lowers the count again.
            State = MeasurementState.Running;
            
            MonitorChannelsAtStart = ChannelCollectionSnapshot.Empty;
            MainChannelsAtStart = ChannelCollectionSnapshot.Empty;
            // The final element of the topological order is dropped, and the remaining successors
            // are the channels to start, in the order they must start.
            var successors = _graph.GetSuccessorsInTopologicalOrder(this);
            // A null result from the graph is reported to the user as a cyclic dependency through
            // Complete.
            if (successors is null) throw new FriendlyException("There seems to be a cyclic dependency.");
            prerequisiteChannelsAtStart = successors.SkipLast(1).Cast<IChannelSource>().ToList();

            IsStopRequested = false;
            IsAbortRequested = false;
            IsAbortAvailable = false;
            IsMeasurementBroken = false;
            // Publishes the reset flags before the worker task is queued, so Run never sees a stop
            // or abort left over from the previous run.
            Thread.MemoryBarrier();
        }
        catch (Exception e)
        {
            // Only the exception is passed, so Complete reports it as a startup failure and still
            // restores the state.
            Complete(null, e);
            return;
        }

        // These settings are copied on the UI thread, so the worker uses the values as they were
        // at start even if the user edits them mid-run.
        string measurementName = Configuration.Name;
        bool autosaveData = Configuration.AutosaveMainData;
        bool autosaveRawTimeTagData = Configuration.AutosaveTimeTags;
        string? autosaveDirectory = Configuration.AutosaveDirectory;
        RunMode runMode = Configuration.RunMode;

        // An explicit task is kept so that it can be waited on upon program exit.
        Task startup = Task.Run(() => Run(clearData, prerequisiteChannelsAtStart, configurationIdAtStart,
            measurementName, runMode, autosaveData, autosaveDirectory, autosaveRawTimeTagData));
        // Captures the UI synchronization context so that Complete and the bookkeeping
        // continuation run on the UI thread.
        postWork = TaskScheduler.FromCurrentSynchronizationContext();
        completeTask = startup.ContinueWith(task => Complete(task, null), postWork);
        // Registers the completion task with Abort as its callback, so program exit can abort the
        // run and wait for it. A new task cannot already be present, hence MustBeTrue.
        Context.TasksToWaitOnExit.TryAdd(completeTask, Abort).MustBeTrue();
        completeTask.ContinueWith(task => Context.TasksToWaitOnExit.TryRemove(task, out _).ShouldBeTrue(), postWork);
    }

    /// <summary>
    /// Exactly one of task or exception must be given: task for a finished worker, exception for a
    /// failure inside Start.
    /// </summary>
    private void Complete(Task? task, Exception? exception)
    {
        Checker.MustBe(task is null ^ exception is null);
        ShouldBeOnUiThread();

        try
        {
            IsAbortAvailable = false;

            // A faulted worker task overrides the exception argument, which is null in that path
            // anyway.
            if (task?.Exception is { } exceptionFromTask)
            {
                exception = exceptionFromTask;
            }

            if (exception is not null)
            {
                switch (exception)
                {
                    // Task exceptions arrive wrapped. For example, Run throwing
                    // FriendlyException("A channel could not be started.") yields an
                    // AggregateException with one inner exception, which is unwrapped here so the
                    // check below shows it to the user.
                    case AggregateException aggregateException when aggregateException.Flatten().InnerExceptions is { Count: 1 } innerExceptions && innerExceptions[0] is not null:
                        exception = innerExceptions[0];
                        break;
                }

                // FriendlyException messages go to the user as a notification. Other exceptions
                // are only logged as critical, distinguishing worker failures from startup
                // failures.
                if (exception is FriendlyException)
                {
                    _logger.LogError(exception, "Measurement {UserMeasurementName} ({MeasurementApiName}) failed. {ErrorMessage}",
                        Configuration.Name, Description.ApiName, exception.Message);
                    string message = $"'{Configuration.Name}' failed. {exception.Message}";
                    _messaging.ShowASubtleNotification(message, NotificationSeverity.Error);
                }
                else
                {
                    string message = exception.RetellMessage();

                    if (task is not null)
                    {
                        _logger.LogCritical(exception,
                            "Running the measurement {UserMeasurementName} ({MeasurementApiName}) failed. {ErrorMessage}",
                            Configuration.Name, Description.ApiName, message);
                    }
                    else
                    {
                        _logger.LogCritical(exception,
                            "Starting the measurement {UserMeasurementName} ({MeasurementApiName}) failed. {ErrorMessage}",
                            Configuration.Name, Description.ApiName, message);
                    }
                }
            }

            // Stop all the processors in reverse order, so the one closest to the actual measurement stops first.
            for (int iProcessor = _channelsToStop.Count - 1; iProcessor >= 0; iProcessor--)
            {
                var processor = _channelsToStop[iProcessor];
                _logger.LogDebug("Channel {UserChannelName}: stopping...", processor.ToString());
                processor.StopChannel(_configurationIdAtStart ?? Configuration.Id);
                _channelsToStop.RemoveAt(iProcessor);
            }

            // After an abort the session is closed and the start time dropped, so the next run
            // writes new autosave files instead of continuing the old ones.
            if (IsAbortRequested)
            {
                _measurementStartTime = null;
                EndAutosaveSession();
            }
            
            // Any exception, caught in either path, ends in Failed. Leaving Running here also
            // lowers the active count.
            State = exception is null ? MeasurementState.Finished : MeasurementState.Failed;

            // The action is taken and cleared so it runs at most once. It is skipped when GetData
            // marked the measurement broken, so a failed run does not, for example, restart
            // itself.
            var postStopAction = _postStopAction;
            _postStopAction = null;
            if (IsMeasurementBroken)
            {
                Context.Logger.LogInformation("A failed measurement stopped.");
            }
            else
            {
                postStopAction?.Invoke();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e,
                "Measurement {UserMeasurementName} ({MeasurementApiName}) failed to complete. {ErrorMessage}",
                Configuration.Name, Description.ApiName, e.Message);
            _messaging.ShowASubtleNotification(
                $"Measurement '{Configuration.Name}' failed to complete. {e.Message}",
                NotificationSeverity.Error);
        }
    }

    /// <summary>
    /// Worker that sets up for the given measurement, then starts and awaits it.
    /// </summary>
    private void Run(bool clearData, IReadOnlyList<IChannelSource> prerequisiteChannelsAtStart, string configurationIdAtStart, string measurementName, RunMode runMode, bool autosaveData, string autosaveDirectory, bool autosaveRawTimeTagData)
    {
        // Run blocks on polling and sleeps, so it must never run on the UI dispatcher thread.
        Checker.MustBe(!Application.Current.Dispatcher.CheckAccess());
        
        // Creating the directory before any channel starts means a missing or empty directory
        // fails the run before hardware is touched.
        if (autosaveData || autosaveRawTimeTagData)
        {
            CreateAutosaveDirectory(autosaveDirectory);
        }

        Thread.CurrentThread.Name = "Worker, '" + Configuration.Name + "'";

        foreach (var processor in prerequisiteChannelsAtStart)
        {
            // A prerequisite processor with an incomplete configuration aborts the run before it
            // is started.
            if (processor is IProcessor { Configuration.IsConfigurationComplete: false } invalidProcessor)
            {
                _logger.LogError("Some channels of processor '{UserProcessorName}' are missing or invalid.", invalidProcessor.Configuration.Name);
                throw new FriendlyException("A processor has missing or invalid channels.");
            }

            _logger.LogDebug("Channel {UserChannelName}: starting...", processor.ToString());
            try
            {
                processor.StartChannel(configurationIdAtStart);
            }
            catch (Exception e)
            {
                _logger.LogError("Cannot start channel '{UserChannelName}'. ({ExceptionMessage})",
                    processor.DisplayName, e.RetellMessage());
                // The original error is logged and replaced by a user-facing message. Channels
                // already started remain in _channelsToStop for Complete.
                throw new FriendlyException("A channel could not be started.");
            }

            _channelsToStop.Add(processor);
        }
        
        // Main and monitor snapshots are both taken from every channel of every group, fixing the
        // column order used later by exports.
        MeasurementChannel[] allChannels = Configuration.ChannelGroups.Items.SelectMany(group => group.Channels.Items).ToArray();
        MainChannelsAtStart = new(allChannels);
        MonitorChannelsAtStart = new(MainChannelsAtStart);

        // The backend is rebuilt when none exists yet, when acquisition settings changed, or
        // always for FileWriterMeasurement. Otherwise the existing iterators are reused, and a
        // resumed continuous run keeps its accumulated data.
        if (!CanGetChartDataSeries || DirtTracker.IsAcquisitionAffected || GetType().Name == "FileWriterMeasurement")
        {
            // Cleared first so the presentation pipeline skips reading while old iterators are
            // disposed and new ones created.
            CanGetChartDataSeries = false;
            CaptureDuration = 0;
            _measurementStartTime = null;
            foreach (var bm in BackendMeasurements) bm.Dispose();
            _counterMonitor?.Dispose();
            _frequencyCounterMonitor?.Dispose();
            // The time-tag writer belonged to the old group, so the autosave session ends with it.
            EndAutosaveSession();
            _synchronizedMeasurement?.Dispose();
            Checker.MustBe(MetaTimeTagger.Device is not null);
            _synchronizedMeasurement = new SynchronizedMeasurements(MetaTimeTagger.Device);
            FittingTracker.Invalidate();
            InstantiateBackendMeasurement();
            if (ChartFeatureMatrix.IsFeatureAvailable(GetType(), ChartFeature.DefaultSubchart))
            {
                _counterMonitor = CreateCounterMonitorBackendMeasurement();
                _frequencyCounterMonitor = CreateFrequencyCounterMonitorBackendMeasurement();
            }
            CanGetChartDataSeries = true;
        }
        // Only an Infinite start without clearData resumes. Every other case starts a
        // new session and clears the group's accumulated data.
        if (clearData || runMode != RunMode.Infinite)
        {
            _measurementStartTime = null;
            EndAutosaveSession();
            _synchronizedMeasurement!.clear();
        }
        // A resumed continuous run keeps the earlier start time. For example, a pause and start at
        // 10:05 still names files after the 10:00 start.
        _measurementStartTime ??= _time.GetLocalNow();
        DateTimeOffset measurementStartTime = _measurementStartTime.Value;

        // The writer is created once per session. A resumed continuous run keeps appending to the
        // existing file.
        if (autosaveRawTimeTagData && _timeTagFileWriter is null)
        {
            // Interval mode numbers raw files from 1 so they match the main-data files of each
            // interval.
            int? repetitionCount = runMode == RunMode.Periodic ? 1 : null;

            string filepath = GetAutosaveFilepath(autosaveDirectory, measurementName, measurementStartTime, repetitionCount, "ttbin");
            _timeTagFileWriter = CreateFileWriterBackendMeasurement(filepath, allChannels);
            _timeTagFileWriterUnexpectedStopReported = false;
            // The writer is null when the channels map to no physical inputs; then no status is
            // reported.
            if (_timeTagFileWriter is not null)
            {
                _autosaveFileWriterDriveRoot = _fileSystem.Path.GetPathRoot(autosaveDirectory);
                FileWriterStatus = CreateFileWriterStatus();
            }
        }
        // Cleared only after setup, so a change made during this run triggers the restart pipeline
        // again.
        DirtTracker.IsAcquisitionAffected = false;

        long? captureDuration = Configuration.StartForDuration.Value;

        // The first periodic autosave is due one interval, 60 seconds, after the loop begins.
        var nextSave = _time.GetUtcNow() + _autosaveInterval;
        switch (runMode)
        {
            // Continuous mode shares the single-shot loop but passes a null duration, so the run
            // ends only through a stop request.
            case RunMode.Infinite:
            {
                captureDuration = null;
                goto case RunMode.Once;
            }
            case RunMode.Once:
                _logger.LogDebug("Measurement {UserMeasurementName} ({MeasurementApiName}): starting...",
                    Configuration.Name, Description.ApiName);

                _synchronizedMeasurement!.startUniversal(captureDuration);
                // Each tick reads the capture duration, refreshes CurrentData, checks the writer
                // and saves if due. It then either issues a stop or sleeps for the configured
                // update interval.
                while (_synchronizedMeasurement.isRunning())
                {
                    CaptureDuration = BackendMeasurements[0].getCaptureDuration();
                    UpdateCurrentData();
                    MonitorFileWriter();
                    FileWriterStatus = CreateFileWriterStatus();
                    if (autosaveData && nextSave <= _time.GetUtcNow())
                    {
                        _autosaveMainDataFilepath ??= GetAutosaveFilepath(autosaveDirectory,
                            measurementName, measurementStartTime);
                        AutosaveMainData(_autosaveMainDataFilepath);
                        // Adding the interval keeps a fixed cadence. For a start at 10:00:00,
                        // saves fall due at 10:01:00 and 10:02:00 even if a tick arrives late.
                        nextSave += _autosaveInterval;
                    }

                    if (IsStopRequested)
                    {
                        _logger.LogDebug("Measurement {UserMeasurementName} ({MeasurementApiName}): stopping...",
                            Configuration.Name, Description.ApiName);
                        // No sleep follows a stop call, so isRunning is rechecked at once and the
                        // loop ends as soon as the group reports stopped.
                        _synchronizedMeasurement.stop();
                    }
                    else
                    {
                        Thread.Sleep(Configuration.UpdateInterval.Value);
                    }
                }

                CaptureDuration = BackendMeasurements[0].getCaptureDuration();

                // An abort skips the final refresh and autosave, leaving CurrentData as last read.
                if (IsAbortRequested) break;

                // A final read after the run ends ensures CurrentData and the autosave file hold
                // the complete result.
                UpdateCurrentData();
                if (autosaveData)
                {
                    _autosaveMainDataFilepath ??= GetAutosaveFilepath(autosaveDirectory, measurementName,
                        measurementStartTime);
                    AutosaveMainData(_autosaveMainDataFilepath);
                }

                break;
            case RunMode.Periodic:
            {
                _logger.LogDebug("Measurement {UserMeasurementName} ({MeasurementApiName}): starting...",
                    Configuration.Name, Description.ApiName);

                int repetitionCount = 1;
                // Each interval lasts the configured StartForDuration; the outer loop restarts the
                // group after every interval.
                _synchronizedMeasurement!.startFor((long)captureDuration);
                while (true)
                {
                    // The inner loop polls every 100 ms and does not refresh CurrentData
                    // mid-interval. Periodic saves therefore read fresh data via GetData instead
                    // of the stale CurrentData.
                    while (_synchronizedMeasurement.isRunning())
                    {
                        CaptureDuration = BackendMeasurements[0].getCaptureDuration();
                        MonitorFileWriter();
                        FileWriterStatus = CreateFileWriterStatus();
                        if (autosaveData && nextSave <= _time.GetUtcNow())
                        {
                            _autosaveMainDataFilepath ??= GetAutosaveFilepath(autosaveDirectory,
                                measurementName, measurementStartTime, repetitionCount);
                            DataFrame? data = GetData();
                            if (data is not null)
                            {
                                AutosaveMainData(_autosaveMainDataFilepath, data.MeasurementData);
                            }
                            nextSave += _autosaveInterval;
                        }

                        if (IsStopRequested)
                        {
                            _logger.LogDebug(
                                "Measurement {UserMeasurementName} ({MeasurementApiName}): stopping...",
                                Configuration.Name, Description.ApiName);
                            _synchronizedMeasurement.stop();
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }

                    CaptureDuration = BackendMeasurements[0].getCaptureDuration();
                    // A stop or abort ends the sequence without saving the interrupted interval as
                    // a completed one.
                    if (IsAbortRequested || IsStopRequested) break;

                    UpdateCurrentData();
                    if (autosaveData)
                    {
                        _autosaveMainDataFilepath ??= GetAutosaveFilepath(autosaveDirectory,
                            measurementName, measurementStartTime, repetitionCount);
                        // The completed interval is saved under its own repetition number. The
                        // path is then cleared so the next interval gets a new file, and the save
                        // timer is reset.
                        AutosaveMainData(_autosaveMainDataFilepath);
                        nextSave = _time.GetUtcNow() + _autosaveInterval;
                        _autosaveMainDataFilepath = null;
                    }

                    // For example, after interval 1 is saved to its "_1" file, the count becomes 2
                    // and the raw writer is split into a new ttbin file numbered 2.
                    repetitionCount++;
                    if (autosaveRawTimeTagData)
                    {
                        string filepath = GetAutosaveFilepath(autosaveDirectory, measurementName,
                            measurementStartTime, repetitionCount, "ttbin");
                        _timeTagFileWriter?.split(filepath);
                    }

                    _synchronizedMeasurement.startFor((long)captureDuration);
                }

                break;
            }
            default:
                // Any run mode not handled above is treated as unreachable.
                throw Checker.NewWrongPlaceException();
        }
    }

    /// <summary>
    /// Only requests a stop and clears any pending post-stop action. The worker notices the flag on
    /// its next poll.
    /// </summary>
    public void Stop()
    {
        StopAndThen(requestAbort: false, null);
    }

    /// <summary>
    /// Sets the abort flag and aborts every iterator, monitor and writer directly. It does not
    /// assert the UI thread because the exit registration in Start may call it.
    /// </summary>
    public void Abort()
    {
        IsAbortRequested = true;
        foreach (var bm in BackendMeasurements)
        {
            bm.abort();
        }

        _counterMonitor?.abort();
        _frequencyCounterMonitor?.abort();
        _timeTagFileWriter?.abort();
    }

    private void StopAndThen(bool requestAbort, Action? postStopAction)
    {
        ShouldBeOnUiThread();

        Checker.ShouldBe(_synchronizedMeasurement is not null);
        // A second plain stop while one is pending offers the user an abort instead.
        if (IsStopRequested && !requestAbort)
        {
            IsAbortAvailable = true;
            _logger.LogInformation("Measurement is being stopped. Please wait.");
        }

        // The latest request overwrites any earlier pending action. A Stop issued after a Restart,
        // for instance, cancels the queued Start.
        _postStopAction = postStopAction;
        IsStopRequested = true;
        if (requestAbort)
        {
            Abort();
        }
    }

    /// <summary>
    /// While running, it aborts and queues Start(clearData: true) to run from Complete. Otherwise
    /// it starts immediately with cleared data.
    /// </summary>
    public void Restart()
    {
        ShouldBeOnUiThread();

        if (State == MeasurementState.Running)
        {
            StopAndThen(true, () => Start(clearData: true));
        }
        else
        {
            Start(clearData: true);
        }
    }

    /// <summary>
    /// While running, deletion waits until Complete has stopped the channels and restored the
    /// state.
    /// </summary>
    public void Delete()
    {
        ShouldBeOnUiThread();

        if (State == MeasurementState.Running)
        {
            StopAndThen(true, DeleteInternal);
        }
        else
        {
            DeleteInternal();
        }
    }

    /// <summary>
    /// Closing the configuration and removing the measurement from the pool happen on the UI
    /// thread. Failures become a notification instead of propagating.
    /// </summary>
    private void DeleteInternal()
    {
        ShouldBeOnUiThread();
        try
        {
            Configuration.IsOpen = false;
            var storage = Locator.Current.GetService<MeasurementStorage>();
            storage.RemoveFromPool(this);
            _logger.LogInformation("Measurement {UserMeasurementName} ({MeasurementApiName}) deleted",
                Configuration.Name, Description.ApiName);
            _messaging.ShowASubtleNotification(Configuration.Name + " deleted.");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error deleting measurement {UserMeasurementName} ({MeasurementApiName}). {ErrorMessage}",
                Configuration.Name, Description.ApiName, e.Message);
            _messaging.ShowASubtleNotification("Error deleting '" + Configuration.Name + "'. " + e.Message,
                NotificationSeverity.Error);
        }
    }

    /// <summary>
    /// The point count is the duration divided by 2·10¹⁰ ps, rounded up and clamped to 100–100000,
    /// and the bin width spreads the duration evenly. For example, 1 s (10¹² ps) gives 50, clamped
    /// to 100, so bins are 10¹⁰ ps. Continuous mode assumes 6·10¹³ ps, giving 3000 points of 2·10¹⁰
    /// ps.
    /// </summary>
    private Counter CreateCounterMonitorBackendMeasurement()
    {
        long totalDuration = Configuration.RunMode != RunMode.Infinite
            ? Configuration.StartForDuration!.Value
            : 60_000_000_000_000;
        const long TYPICAL_BIN_WIDTH_PS = 20_000_000_000;
        int dataPoints = (int)Math.Max(100,
            Math.Min(100_000, (totalDuration + TYPICAL_BIN_WIDTH_PS - 1) / TYPICAL_BIN_WIDTH_PS));
        long minimumBinWidth = (totalDuration + dataPoints - 1) / dataPoints;
        int[] channels = MonitorChannelsAtStart.Select(ch => ch.BackendChannelNumber).ToArray();

        return new Counter(SyncedTimeTagger!, channels, minimumBinWidth, dataPoints);
    }

    /// <summary>
    /// The point count follows the same rule as the counter monitor, but sampling interval and bin
    /// duration stay fixed at 2·10¹⁰ ps whatever the run length.
    /// </summary>
    private FrequencyCounter CreateFrequencyCounterMonitorBackendMeasurement()
    {
        long totalDuration = Configuration.RunMode != RunMode.Infinite
            ? Configuration.StartForDuration!.Value
            : 60_000_000_000_000;
        const long SAMPLING_INTERVAL = 20_000_000_000;
        const long DURATION_OF_BINS = 20_000_000_000;
        int dataPoints =
            (int)Math.Max(100, Math.Min(100_000, (totalDuration + DURATION_OF_BINS - 1) / DURATION_OF_BINS));
        int[] channels = MonitorChannelsAtStart.Select(ch => ch.BackendChannelNumber).ToArray();

        return new FrequencyCounter(SyncedTimeTagger!, channels, SAMPLING_INTERVAL, DURATION_OF_BINS, dataPoints);
    }

    /// <summary>
    /// Returns null when the channels yield no physical backend channel numbers, which disables raw
    /// time-tag saving for the session.
    /// </summary>
    private FileWriter? CreateFileWriterBackendMeasurement(string filepath, MeasurementChannel[] allChannels)
    {
        FileWriter? writer = null;
        int[] allChannelNumbers = GetPhysicalBackendChannelNumbers(allChannels);
        if (allChannelNumbers.Length != 0)
        {
            writer = new FileWriter(SyncedTimeTagger!, filepath, allChannelNumbers);
        }

        return writer;
    }

    /// <summary>
    /// Reads data on the calling thread, then blocks until the UI thread has assigned it, so the
    /// worker never gets ahead of the displayed data.
    /// </summary>
    private void UpdateCurrentData()
    {
        var data = GetData();
        Application.Current.Dispatcher.Invoke(() => CurrentData = data);
    }
    
    /// <summary>
    /// When disposed, broken or aborting, it returns the previous CurrentData without touching
    /// iterators. On a read error it marks the measurement broken, returns null and requests a stop
    /// if any iterator is still running. Logging happens after the lock is released.
    /// </summary>
    private DataFrame? GetData()
    {
        Exception? exception = null;
        DataFrame? data;
        using (_getChartDataLock.EnterScope())
        {
            if (_isDisposed || IsMeasurementBroken || IsAbortRequested)
            {
                return CurrentData;
            }

            try
            {
                var measurementData = GetMeasurementData();
                object? monitorData = GetMonitorDataObjects();
                data = new DataFrame
                {
                    MeasurementData = measurementData,
                    MonitorBackendData = monitorData
                };
                // An abort that arrived during the read discards the new frame in favour of the
                // previous one.
                if (IsAbortRequested)
                {
                    data = CurrentData;
                }
            }
            catch (Exception e)
            {
                exception = e;
                data = null;
                IsMeasurementBroken = true;
            }
        }

        if (exception is not null)
        {
            _logger.LogError(exception, "Error in {MeasurementType} during get data.", GetType().Name);

            // Requesting a stop lets the polling loop end the run. The broken flag then suppresses
            // the post-stop action in Complete.
            if (BackendMeasurements.Any(bm => bm.isRunning()))
            {
                _messaging.ShowASubtleNotification(
                    $"Stopping a measurement due to an error...\n({exception.Message})", NotificationSeverity.Error, 5000);
                IsStopRequested = true;
            }
            else
            {
                _messaging.ShowASubtleNotification(
                    $"A measurement stopped due to an error.\n({exception.Message})", NotificationSeverity.Error, 5000);
            }
        }

        return data;
    }

    protected virtual FileWriterStatus? CreateFileWriterStatus()
    {
        if (_timeTagFileWriter is null)
        {
            return null;
        }

        // The writer's total size is cast from the backend's return type to long for the status
        // record.
        return new FileWriterStatus(Configuration.Name, _autosaveFileWriterDriveRoot, (long)_timeTagFileWriter.getTotalSize());
    }

    /// <summary>
    /// Reports once when the writer stopped although no stop or abort was requested.
    /// </summary>
    private void MonitorFileWriter()
    {
        if (_timeTagFileWriter is null ||
            _timeTagFileWriterUnexpectedStopReported ||
            _timeTagFileWriter.isRunning() ||
            IsStopRequested ||
            IsAbortRequested)
        {
            return;
        }

        _timeTagFileWriterUnexpectedStopReported = true;
        _messaging.ShowASubtleNotification(
            $"'{Configuration.Name}': saving time tags stopped unexpectedly, see previous errors.",
            NotificationSeverity.Error);
    }

    /// <summary>
    /// Ends the session by disposing the writer and forgetting the main-data path, so the next save
    /// creates new files.
    /// </summary>
    private void EndAutosaveSession()
    {
        _timeTagFileWriter?.Dispose();
        _timeTagFileWriter = null;
        _autosaveMainDataFilepath = null;
    }

    private void CreateAutosaveDirectory(string? path)
    {
        // A null, empty or whitespace directory fails the run with a user-facing message.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new FriendlyException("The autosave directory is not set.");
        }

        _fileSystem.Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Returns the file path for the measurement's autosave file.
    /// The filepath is deduplicated if such a file already exists.
    /// </summary>
    private string GetAutosaveFilepath(string? directory,
        string measurementName, 
        DateTimeOffset measurementStartTime, 
        int? repetitionCount = null, 
        string extension = "txt")
    {
        // The name combines the measurement name, session start time, optional repetition count
        // and extension. EnsureUniqueFilepath then changes it if the path is already taken.
        string filename = Exporter.CreateDefaultExportFilename(measurementName, measurementStartTime, 
            null, repetitionCount, extension);
        string path = _fileSystem.Path.Combine(directory!, filename);
        path = _fileSystem.EnsureUniqueFilepath(path);
        return path;
    }

    private static int[] GetPhysicalBackendChannelNumbers(IEnumerable<MeasurementChannel> channels)
    {
        // Distinct removes duplicates when several measurement channels map to the same physical
        // input.
        return channels.SelectMany(ch => ch.GetPhysicalBackendChannelNumbers()).Distinct().ToArray();
    }

    /// <summary>
    /// Exports the last CurrentData snapshot, not a fresh read, and throws a user-facing error when
    /// nothing has been read yet.
    /// </summary>
    public void ExportMainData(string filepath)
    {
        if (CurrentData is null)
        {
            throw new FriendlyException("There are no data to export.");
        }
        
        using var writer = new InvariantStreamWriter(filepath);
        ExportMainData(writer, CurrentData.MeasurementData);
    }

    /// <summary>
    /// Relies on UpdateCurrentData having just run. A null CurrentData triggers a soft assertion
    /// and no file is written.
    /// </summary>
    private void AutosaveMainData(string filepath)
    {
        var dataList = CurrentData?.MeasurementData;
        if (dataList is null)
        {
            Checker.ShouldNotBeHere();
            return;
        }
        
        AutosaveMainData(filepath, dataList);
    }

    /// <summary>
    /// I/O, security and access errors become a logged warning and notification, and the worker
    /// keeps running. Any other exception is treated as unreachable.
    /// </summary>
    private void AutosaveMainData(string filepath, IReadOnlyList<MeasurementData> backendData)
    {
        try
        {
            _fileSystem.SafeWriteFile(filepath, stream =>
            {
                using var writer = new InvariantStreamWriter(stream);
                this.ExportMainData(writer, backendData);
            });
        }
        catch (Exception e) when (e is IOException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Autosave to file {UserFilePath} failed. {ErrorMessage}", filepath, e.Message);

            _messaging.ShowASubtleNotification($"Autosave to file {filepath} failed due to: {e.Message}",
                NotificationSeverity.Warning);
        }
        catch (Exception e)
        {
            Checker.ShouldNotBeHere(e);
        }
    }

    public void ExportMonitorData(string filepath)
    {
        if (CurrentData?.MonitorBackendData == null)
        {
            throw new FriendlyException("There are no data to export.");
        }
        
        using var writer = new InvariantStreamWriter(filepath);
        ExportMonitorData(writer, CurrentData.MonitorBackendData);
    }

    protected virtual void ExportMonitorData(InvariantStreamWriter writer, object monitorBackendData)
    {
        // Expects the two-element tuple produced by GetMonitorDataObjects. A subclass that
        // overrides one of these methods must keep the two consistent.
        if (monitorBackendData is not (CounterData counterData, FrequencyCounterData frequencyCounterData))
        {
            Checker.ShouldNotBeHere();
            return;
        }
        ExportCounterMonitorData(writer, (counterData, frequencyCounterData));
    }
    
    private void ExportCounterMonitorData(InvariantStreamWriter writer, (CounterData, FrequencyCounterData) dataObject)
    {
        // Columns are time, then count rate for each monitored channel, then frequency for each
        // channel. With two channels that gives five columns.
        List<string> headers = new List<string>()
        {
            "Time (ps)"
        };

        foreach (string dataType in new[]
                 {
                     "Count rate (counts/s)", 
                     "Frequency (Hz)",
                 })
        {
            for (int i = 0; i < MonitorChannelsAtStart.Count; i++)
            {
                headers.Add(dataType + ", channel " + MonitorChannelsAtStart.GetChannelDescription(i));
            }
        }
        
        long[] time = dataObject.Item1.getTime();
        double[,] countData = dataObject.Item1.getDataNormalized();
        double[,] frequencyData = dataObject.Item2.getFrequency();
        
        // The second dimension counts bins. The longer array is cut to the shorter one's shape so
        // every row of the table has all columns.
        if (countData.GetLength(1) != frequencyData.GetLength(1))
        {
            if (countData.GetLength(1) > frequencyData.GetLength(1))
            {
                countData = TruncateArray(countData, frequencyData.GetLength(0), frequencyData.GetLength(1));
                time = time.Take(frequencyData.GetLength(1)).ToArray();
            }
            else
            {
                frequencyData = TruncateArray(frequencyData, countData.GetLength(0), countData.GetLength(1));
            }
        }

        Exporter.ExportTable(writer, headers, [time, countData, frequencyData]);
    }

    /// <summary>
    /// Copies the top-left rows×cols block. The requested size must not exceed the source's
    /// dimensions.
    /// </summary>
    private double[,] TruncateArray(double[,] array, int rows, int cols)
    {
        double[,] result = new double[rows, cols];
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                result[i, j] = array[i, j];
            }
        }
        return result;
    }
    
    /// <summary>
    /// The null-forgiving operators assume both monitors were created in Run, which happens only
    /// when the default subchart feature is available.
    /// </summary>
    protected virtual object? GetMonitorDataObjects()
    {
        return (_counterMonitor!.getDataObject(), _frequencyCounterMonitor!.getDataObject());
    }
    
    /// <summary>
    /// Subscriptions are dropped and the disposed flag is set under the read lock first, so no data
    /// read overlaps the iterator disposal that follows.
    /// </summary>
    public virtual void Dispose()
    {
        DirtTracker.Unsubscribe();
        _cleanup.Dispose();
        using (_getChartDataLock.EnterScope())
        {
            // Avoid disposing the measurements while reading the data.
            _isDisposed = true;
        }

        foreach (var bm in BackendMeasurements)
        {
            bm.Dispose();
        }

        _counterMonitor?.Dispose();
        _frequencyCounterMonitor?.Dispose();
        _timeTagFileWriter?.Dispose();
        _synchronizedMeasurement?.Dispose();
        Configuration.Dispose();
    }
}
