/*
 * Mirrors the state of the shared MetaTimeTagger instrument into read-only properties that the UI
 * can bind to. It keeps the machine awake while measurements run and offers commands to clear
 * overflows and open the download page. The constructor adds every subscription to one
 * CompositeDisposable. Initialize must then be called to load the stored measurement
 * configurations and to register the channel and measurement lists with the graph as vertex
 * sources. A shutdown handler asks whether to save the profile, and asks a second time when
 * storage reports breaking changes. Dispose sends a profile-closed telemetry event and then ends
 * all subscriptions.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;
using LorbeLix.Device;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Foundation.MemoryMonitoring;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Primitives.Interfaces;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;
using Syncfusion.Windows.Tools.Controls;

namespace LorbeLix.ViewModels;

public class MainViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Used in two places when storage reports breaking changes: as a lasting notification in
    /// Initialize and as a second confirmation question in OnShutdown.
    /// </summary>
    public const string BreakingChangesInfo = "This device configuration was created with an older version of Time Tagger Lab. Saving will update it to the current format, which may be incompatible with older versions.";

    private readonly MeasurementStorage _storage;
    private readonly IProfile _profile;
    private readonly Graph _graph;
    /// <summary>
    /// Filled on the main thread by the constructor subscriptions and registered with the graph in
    /// Initialize. Because they are live bound views, the graph also sees channels added or removed
    /// later.
    /// </summary>
    private readonly ReadOnlyObservableCollection<IVertex> _channelsAsVertices;
    private readonly ReadOnlyObservableCollection<IVertex> _measurementsAsVertices;
    private readonly IMessagingInteractions _messaging;
    private readonly ITelemetryService _telemetryService;
    private readonly IMemoryMonitorService _memoryMonitorService;
    private readonly ChannelPool _channelPool;
    private readonly MeasurementPool _measurementPool;
    /// <summary>
    /// Each helper is built in the constructor from a WhenAnyValue stream on MetaTimeTagger and
    /// publishes on the main thread scheduler. The matching properties below only read Value.
    /// </summary>
    private readonly ObservableAsPropertyHelper<string> _serialNumber;
    private readonly ObservableAsPropertyHelper<RealDeviceState> _realDeviceState;
    private readonly ObservableAsPropertyHelper<int> _activeMeasurementsCount;
    private readonly ObservableAsPropertyHelper<bool> _busy;
    private readonly ObservableAsPropertyHelper<bool> _virtual;
    private readonly ObservableAsPropertyHelper<long> _overflowCount;
    private readonly ObservableAsPropertyHelper<bool> _usesEthernetLink;
    private SystemMemoryState _memoryState;

    public MetaTimeTagger MetaTimeTagger { get; }

    public ReactiveCommand<Unit, Unit> ClearOverflowsCommand { get; }
    public RoutedUICommand OpenLogViewerCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenDownloadPageCommand { get; }

    public Interaction<Unit, Unit> ApplicationSettingsInteraction { get; } = new();

    public Interaction<Unit, Unit> AboutInteraction { get; } = new();

    public string SerialNumber => _serialNumber.Value;

    public RealDeviceState RealDeviceState => _realDeviceState.Value;

    public int ActiveMeasurementsCount => _activeMeasurementsCount.Value;

    public bool Busy => _busy.Value;

    public bool Virtual => _virtual.Value;

    public long OverflowCount => _overflowCount.Value;

    public bool UsesEthernetLink => _usesEthernetLink.Value;

    public SystemMemoryState MemoryState
    {
        get => _memoryState;
        set => this.RaiseAndSetIfChanged(ref _memoryState, value);
    }

    public MainViewModel(
        IProfile profile,
        Graph graph,
        IAwakeControl awakeControl,
        IRequestShutdown shutdownHost,
        IMessagingInteractions messaging,
        ITelemetryService telemetryService,
        IMemoryMonitorService memoryMonitorService)
    {
        OpenLogViewerCommand = DockingCommands.OpenLogViewer;
        _profile = profile;
        _channelPool = profile.ChannelPool;
        _measurementPool = profile.MeasurementPool;
        _storage = profile.MeasurementStorage;
        _graph = graph;
        _messaging = messaging;
        _telemetryService = telemetryService;
        _memoryMonitorService = memoryMonitorService;

        MetaTimeTagger = InstrumentsContext.MetaTimeTagger;

        var mainThreadScheduler = RxSchedulers.MainThreadScheduler;
        // Passing false for deferSubscription subscribes at once, so SerialNumber already holds
        // the current value when the constructor returns.
        _serialNumber = this.WhenAnyValue(vm => vm.MetaTimeTagger.SerialNumber)
            .ToProperty(this, vm => vm.SerialNumber, false, mainThreadScheduler);
        _realDeviceState = this.WhenAnyValue(vm => vm.MetaTimeTagger.RealDeviceState)
            .ToProperty(this, vm => vm.RealDeviceState, false, mainThreadScheduler);
        _activeMeasurementsCount = this.WhenAnyValue(vm => vm.MetaTimeTagger.ActiveMeasurementCount)
            .ToProperty(this, vm => vm.ActiveMeasurementsCount, false, mainThreadScheduler);
        // Busy is computed from the same count as ActiveMeasurementsCount: a count of 0 gives
        // false and a count of 2 gives true.
        _busy = this.WhenAnyValue(vm => vm.MetaTimeTagger.ActiveMeasurementCount, activeMeasurementCount => activeMeasurementCount > 0)
            .ToProperty(this, vm => vm.Busy, false, mainThreadScheduler);
        _virtual = this.WhenAnyValue(vm => vm.MetaTimeTagger.Virtual)
            .ToProperty(this, vm => vm.Virtual, false, mainThreadScheduler);
        _overflowCount = this.WhenAnyValue(vm => vm.MetaTimeTagger.OverflowCount)
            .ToProperty(this, vm => vm.OverflowCount, false, mainThreadScheduler);
        // UsesEthernetLink is re-read from MetaTimeTagger only when RealDeviceState changes. A
        // change to the link that comes without a state change is not picked up.
        _usesEthernetLink = this.WhenAnyValue(vm => vm.MetaTimeTagger.RealDeviceState)
            .Select(_ => MetaTimeTagger.UsesEthernetLink)
            .ToProperty(this, vm => vm.UsesEthernetLink, false, mainThreadScheduler);

        // SkipWhile drops the leading false values, so IsAwake is first set when measurements
        // start for the first time. From then on every true and false is forwarded.
        this.WhenAnyValue(vm => vm.Busy)
            .SkipWhile(aw => !aw)
            .BindTo(awakeControl, x => x.IsAwake)
            .DisposeWith(_cleanup);

        // The monitor may emit on another thread, so updates are moved to the main thread before
        // the setter raises PropertyChanged.
        _memoryMonitorService.MemoryState
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(memoryState => MemoryState = memoryState)
            .DisposeWith(_cleanup);

        ClearOverflowsCommand = ReactiveCommand.Create(() => MetaTimeTagger.ClearOverflows());
        OpenDownloadPageCommand = ReactiveCommand.Create(() => Process.Start("explorer.exe", "https://vendor.example/time-tagger/downloads/"));

        // The channel and measurement lists are cast to IVertex so the graph can take both kinds
        // as vertex sources in Initialize.
        _channelPool.AvailableChannels.Connect()
            // Explicitly pass scheduler to ensure that the binding is performed on the main thread.
            // This avoids any cross-thread issues.
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Transform(channel => (IVertex) channel)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _channelsAsVertices)
            .Subscribe()
            .DisposeWith(_cleanup);

        // Uses the same pattern as the channel list: each change set is cast to IVertex and bound
        // on the main thread into _measurementsAsVertices.
        _measurementPool.List.Connect()
            // Explicitly pass scheduler to ensure that the binding is performed on the main thread.
            // This avoids any cross-thread issues.
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Transform(measurement => (IVertex) measurement)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _measurementsAsVertices)
            .Subscribe()
            .DisposeWith(_cleanup);

        // The registration is added to _cleanup, so disposing the view model removes OnShutdown
        // from the shutdown host.
        shutdownHost.RegisterHandler(OnShutdown)
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so _cleanup already exists when the
    /// constructor calls DisposeWith, even though it is declared below it.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();

    public void Initialize()
    {
        // A failure to initialize the software clock is reported without interrupting the user,
        // and the storage and graph setup below still runs.
        try
        {
            Locator.Current.GetService<SoftwareClockViewModel>()!.Initialize();
        }
        catch (Exception resourceFreeError)
        {
            MessagingInteractions.HandleExceptionNonIntrusive(resourceFreeError);
        }

        Configuration[]? predefinedConfigurations = null;
        // Only a virtual instrument gets seed configurations, one each for the antibunching,
        // fluorescence lifetime and DLS measurements. For a real device, null is passed to
        // storage.
        if (MetaTimeTagger.Virtual)
        {
            predefinedConfigurations =
            [
                MeasurementFactory.Create<AntibunchingMeasurement>().Configuration,
                MeasurementFactory.Create<FluorescenceLifetimeMeasurement>().Configuration,
                MeasurementFactory.Create<DlsMeasurement>().Configuration,
            ];
        }

        // HasBreakingChanges is read only after this call, and OnShutdown reads it later as well.
        _storage.Initialize(predefinedConfigurations);
        if (_storage.HasBreakingChanges)
        {
            // Shown at Debug severity, with int.MaxValue and true as the last two arguments.
            _messaging.ShowASubtleNotification(BreakingChangesInfo, NotificationSeverity.Debug, int.MaxValue, true);
        }

        // Channels are registered before measurements, and both only after storage has loaded.
        _graph.RegisterVertexSource(_channelsAsVertices);
        _graph.RegisterVertexSource(_measurementsAsVertices);
    }

    /// <summary>
    /// Called by the shutdown host with a reason, which is used both as the dialog title and as the
    /// first sentence of the question.
    /// </summary>
    private async Task OnShutdown(string shutdownReason)
    {
        var question = shutdownReason + ".\r\n" +
                       "The application cannot work properly and will now exit. You can restart the application when the connection is restored.\r\n" +
                       "Do you want to save the current workspace before exiting?";

        var isYes = await _messaging.AskForAYesNoDecision(question, shutdownReason);

        // The format warning is asked only after a first yes. Answering no to it cancels the save.
        if (isYes && _storage.HasBreakingChanges)
        {
            isYes = await _messaging.AskForAYesNoDecision(BreakingChangesInfo, "Save workspace");
        }

        if (isYes)
        {
            // Save errors are caught and shown to the user instead of being passed back to the
            // shutdown host.
            try
            {
                _profile.Save();
            }
            catch (Exception e)
            {
                _messaging.ShowAnError($"Could not save the Workspace: {e.Message}.", "Saving workspace failed.");
            }
        }
    }

    public void Dispose()
    {
        // A telemetry failure is sent to Checker.ShouldNotBeHere instead of being thrown, so
        // _cleanup.Dispose always runs.
        try
        {
            TrackProfileClosedTelemetryEvent();
        }
        catch (Exception e)
        {
            Checker.ShouldNotBeHere(e);
        }

        // Ends the property and collection subscriptions, the awake binding and the shutdown
        // handler registration.
        _cleanup.Dispose();
    }

    private void TrackProfileClosedTelemetryEvent()
    {
        // -1. Dock items overview
        var dockItems = DockingHelperService.GetDockingItemsOverview();
        // Groups the overview tuples by Item2 and collects the Item1 strings of each group. For
        // example, three items, two in one DockState and one in another, give two entries with
        // counts 2 and 1.
        var dockItemsOverview = dockItems
            .GroupBy(item => item.Item2)
            .Select(group => new ProfileClosedTelemetryEvent.DockItemsOverview(
                group.Key,
                group.Count(),
                group.Select(item => item.Item1).ToList()))
            .ToList();

        // 0. Multitrace measurements
        var multitraceMeasurements = _measurementPool.List.Items
            .Where(m => m.Configuration.ChannelGroups.Count > 1)
            .Select(m => new ProfileClosedTelemetryEvent.MultitraceMeasurement(
                m.Description.ApiName,
                m.Configuration.ChannelGroups.Count))
            .ToList();

        // 1. Number of measurements in the list
        var measurementsCount = _measurementPool.Count;

        // 2. Number of processors in the channel pool
        var processorsCount = _channelPool.AvailableChannels.List.Items.OfType<IProcessor>().Count();

        // Only measurements with more than one channel group go into the multitrace list. A
        // measurement with 3 groups is reported with TraceCount 3, and one with a single group is
        // left out.
        _telemetryService.SendEvent(new ProfileClosedTelemetryEvent(
            measurementsCount,
            processorsCount,
            dockItemsOverview,
            multitraceMeasurements));
    }

    /// <summary>
    /// Payload of the telemetry event sent from Dispose, tagged through its base record with
    /// TelemetryVersion 1.
    /// </summary>
    record ProfileClosedTelemetryEvent(
        int MeasurementsCount,
        int ProcessorsCount,
        IReadOnlyList<ProfileClosedTelemetryEvent.DockItemsOverview> DockItems,
        IReadOnlyList<ProfileClosedTelemetryEvent.MultitraceMeasurement> MultitraceMeasurements)
        : TelemetryEvent(TelemetryVersion: 1)
    {
        /// <summary>
        /// One entry per DockState, holding the number of dock items in that state and their type
        /// strings.
        /// </summary>
        public record DockItemsOverview(DockState State, int Count, IList<string> ItemTypes);

        /// <summary>
        /// Holds a measurement's Description.ApiName and the number of channel groups it uses.
        /// </summary>
        public record MultitraceMeasurement(string BackendMeasurementType, int TraceCount);
    }
}
