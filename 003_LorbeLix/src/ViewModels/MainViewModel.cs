/*
 * Presents the main screen's live state to the UI and runs startup, forced-shutdown and close
 * handling for the workspace. The constructor turns device properties and monitoring streams into
 * bindable properties that always update on the UI thread. It also mirrors the channel and
 * measurement pools into vertex collections. Initialize must run after construction: it loads the
 * workspace and then registers those collections with the graph. On a host shutdown request the
 * user can save the workspace. Dispose reports usage counts before releasing every subscription
 * held in the cleanup container.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;

using DynamicData;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;
using Syncfusion.Windows.Tools.Controls;

using LorbeLix.Device;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Foundation.MemoryMonitoring;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.FileWriterMonitor;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Primitives.Interfaces;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.ViewModels;

public class MainViewModel : ReactiveObject, IDisposable
{
	#region Constructor

	public MainViewModel(IProfile profile, Graph graph, IAwakeControl awakeControl, IRequestShutdown shutdownHost, IMessagingInteractions messaging, ITelemetryService telemetryService, IMemoryMonitorService memoryMonitorService, IFileWriterForecastService fileWriterForecastService)
	{
		this._profile = profile;
		this._channelPool = profile.ChannelPool; this._measurementPool = profile.MeasurementPool;
		this._storage = profile.MeasurementStorage;
		this._graph = graph;
		this._messaging = messaging;
		this._telemetryService = telemetryService;
		this._memoryMonitorService = memoryMonitorService;
		this._fileWriterForecastService = fileWriterForecastService;

		this.MetaTimeTagger = InstrumentsContext.MetaTimeTagger;

		// Each helper below publishes on the UI thread, so property change notifications for the
		// status bar are raised there even when the device reports from another thread.
		var mainThreadScheduler = RxSchedulers.MainThreadScheduler;

		this._serialNumber = this.WhenAnyValue(vm => vm.MetaTimeTagger.SerialNumber)
							 .ToProperty(this, vm => vm.SerialNumber, scheduler: mainThreadScheduler);

		this._realDeviceState = this.WhenAnyValue(vm => vm.MetaTimeTagger.RealDeviceState)
									.ToProperty(this, vm => vm.RealDeviceState, scheduler: mainThreadScheduler);

		this._activeMeasurementsCount = this.WhenAnyValue(vm => vm.MetaTimeTagger.ActiveMeasurementCount)
											.ToProperty(this, vm => vm.ActiveMeasurementsCount, scheduler: mainThreadScheduler);

		// Derived rather than read: a count of 2 gives true and 0 gives false.
		this._busy = this.WhenAnyValue(vm => vm.MetaTimeTagger.ActiveMeasurementCount, (activeMeasurementCount) => activeMeasurementCount > 0)
						 .ToProperty(this, vm => vm.Busy, scheduler: mainThreadScheduler);

		this._virtual = this.WhenAnyValue(vm => vm.MetaTimeTagger.Virtual).ToProperty(this, vm => vm.Virtual, scheduler: mainThreadScheduler);
		this._overflowCount = this.WhenAnyValue(vm => vm.MetaTimeTagger.OverflowCount).ToProperty(this, vm => vm.OverflowCount, scheduler: mainThreadScheduler);

		// UsesEthernetLink is not observed itself, so it is re-read each time the device state
		// changes; the state value is discarded.
		this._usesEthernetLink = this.WhenAnyValue(vm => vm.MetaTimeTagger.RealDeviceState)
									 .Select(_ => MetaTimeTagger.UsesEthernetLink)
									 .ToProperty(this, vm => vm.UsesEthernetLink, scheduler: mainThreadScheduler);

		// Busy values pass to the awake control only from the first true onward; after that every
		// change, including false, is forwarded.
		this.WhenAnyValue(vm => vm.Busy)
			.SkipWhile(aw => !aw) // avoid telling the system to stop sleeping at startup
			.BindTo(awakeControl, x => x.IsAwake).DisposeWith(this._cleanup);

		// Assigning on the UI thread keeps the change notification from RaiseAndSetIfChanged on
		// that thread.
		this._memoryMonitorService.MemoryState.ObserveOn(RxSchedulers.MainThreadScheduler)
								 .Subscribe(memoryState => this.MemoryState = memoryState).DisposeWith(this._cleanup);

		this._fileWriterForecastService.Forecasts
						.ObserveOn(RxSchedulers.MainThreadScheduler)
						.Subscribe(forecasts => this.DiskForecasts = forecasts).DisposeWith(this._cleanup);

		this.ClearOverflowsCommand = ReactiveUI.ReactiveCommand.Create(() => { this.MetaTimeTagger.ClearOverflows(); });

		this.OpenDownloadPageCommand = ReactiveCommand.Create(() =>
									 { System.Diagnostics.Process.Start("explorer.exe", "https://www.vendor.example/time-tagger/downloads/"); });

		// Bind assigns the readonly collection during construction; the trailing Subscribe is what
		// starts changes flowing into it.
		this._channelPool.AvailableChannels.Connect()
			.ObserveOn(RxSchedulers.MainThreadScheduler)
			.Transform(channel => (IVertex)channel)
			.ObserveOn(RxSchedulers.MainThreadScheduler)
			.Bind(out this._channelsAsVertices)
			.Subscribe().DisposeWith(this._cleanup);

		this._measurementPool.List.Connect()
			.ObserveOn(RxSchedulers.MainThreadScheduler)
			.Transform(measurement => (IVertex)measurement)
			.ObserveOn(RxSchedulers.MainThreadScheduler)
			.Bind(out this._measurementsAsVertices)
			.Subscribe().DisposeWith(this._cleanup);

		// The handler registration is disposed with the other subscriptions, so a disposed view
		// model no longer answers shutdown requests.
		shutdownHost.RegisterHandler(OnShutdown).DisposeWith(this._cleanup);
	}
	#endregion Constructor

	public SystemMemoryState MemoryState
	{
		get => this.memoryState;
		set => this.RaiseAndSetIfChanged(ref this.memoryState, value);
	}

	public IReadOnlyList<DriveFileWriteForecast> DiskForecasts
	{
		get => this.diskForecasts;
		set => this.RaiseAndSetIfChanged(ref this.diskForecasts, value);
	}

	#region Interactions

	public Interaction<Unit, Unit> ApplicationSettingsInteraction { get; } = new();
	public Interaction<Unit, Unit> AboutInteraction { get; } = new();
	#endregion Interactions

	/// <summary>
	/// Call once after construction; the vertex collections registered at the end are only filled
	/// by the constructor's subscriptions.
	/// </summary>
	public void Initialize()
	{
		// A failing clock setup is reported without interrupting, so the workspace still loads.
		try
		{
			var softwareClockVm = Splat.Locator.Current.GetService<SoftwareClockViewModel>();
			softwareClockVm!.Initialize();
		}
		catch (Exception ex)
		{
			MessagingInteractions.HandleExceptionNonIntrusive(ex);
		}

		Configuration[]? defaultConfigurations = null;
		// Only simulated devices get the three example measurements; real devices pass null.
		if (this.MetaTimeTagger.Virtual)
		{
			defaultConfigurations = [
				MeasurementFactory.Create<AntibunchingMeasurement>().Configuration,
				MeasurementFactory.Create<FluorescenceLifetimeMeasurement>().Configuration,
				MeasurementFactory.Create<DlsMeasurement>().Configuration
			];
		}

		this._storage.Initialize(defaultConfigurations);

		// The user is only warned here and nothing is saved; the same flag is checked again before
		// saving on shutdown.
		if (this._storage.HasBreakingChanges)
		{
			Context.Logger.LogWarning($"Workspace has breaking changes: {BreakingChangesInfo}");

			// Surface a notification for the user
			this._messaging.ShowASubtleNotification(
				BreakingChangesInfo,
				NotificationSeverity.Warning,
				duration: int.MaxValue
			);
		}

		this._graph.RegisterVertexSource(this._channelsAsVertices);
		this._graph.RegisterVertexSource(this._measurementsAsVertices);
	}

	/// <summary>
	/// Registered with the shutdown host. It always returns normally, whether or not the user saves
	/// and whether saving succeeds.
	/// </summary>
	private async Task OnShutdown(string shutdownReason)
	{
		var message = shutdownReason +
					  ".\r\nThe application cannot work properly and will now exit. You can restart the application when the connection is restored.\r\n" +
					  "Do you want to save the current workspace before exiting?";
		var answer = await this._messaging.AskForAYesNoDecision(message, shutdownReason, NotificationSeverity.Warning);

		// Additional confirmation if saving would introduce breaking changes
		if (answer && this._storage.HasBreakingChanges)
		{
			answer = await this._messaging.AskForAYesNoDecision(
				BreakingChangesInfo,
				"Save workspace"
			, NotificationSeverity.Warning);
		}

		if (answer)
		{
			try
			{
				this._profile.Save();
			}
			catch (Exception ex)
			{
				this._messaging.ShowAnError($"Could not save the Workspace: {ex.Message}.", "Saving workspace failed.", null, Microsoft.Extensions.Logging.LogLevel.Error);
			}
		}
	}

	#region Menu

	public RoutedUICommand OpenLogViewerCommand { get; } = DockingCommands.OpenLogViewer;
	public ReactiveCommand<Unit, Unit> ClearOverflowsCommand { get; }
	public ReactiveCommand<Unit, Unit> OpenDownloadPageCommand { get; }

	#endregion Menu

	#region Status Bar

	/// <summary>
	/// Each status bar property returns the latest value its helper received from the constructor's
	/// streams.
	/// </summary>
	public string SerialNumber => this._serialNumber.Value;

	public RealDeviceState RealDeviceState => this._realDeviceState.Value;

	public int ActiveMeasurementsCount => this._activeMeasurementsCount.Value;

	public bool Busy => _busy.Value;

	public bool Virtual => this._virtual.Value;

	public long OverflowCount => _overflowCount.Value;

	public bool UsesEthernetLink => this._usesEthernetLink.Value;

	#endregion Status Bar

	public const string BreakingChangesInfo = "This device configuration was created with an older version of Time Tagger Lab. Saving will update it to the current format, which may be incompatible with older versions.";

	private readonly MeasurementStorage _storage;
	private readonly IProfile _profile;
	private readonly Graph _graph;
	private readonly ReadOnlyObservableCollection<IVertex> _channelsAsVertices;
	private readonly ReadOnlyObservableCollection<IVertex> _measurementsAsVertices;
	private readonly IMessagingInteractions _messaging;
	private readonly ITelemetryService _telemetryService;
	private readonly IMemoryMonitorService _memoryMonitorService;
	private readonly IFileWriterForecastService _fileWriterForecastService;

	private readonly ChannelPool _channelPool;
	private readonly MeasurementPool _measurementPool;

	#region Status Bar

	private readonly ObservableAsPropertyHelper<string> _serialNumber;

	private readonly ObservableAsPropertyHelper<RealDeviceState> _realDeviceState;

	private readonly ObservableAsPropertyHelper<int> _activeMeasurementsCount;

	private readonly ObservableAsPropertyHelper<bool> _busy;

	private readonly ObservableAsPropertyHelper<bool> _virtual;

	private readonly ObservableAsPropertyHelper<long> _overflowCount;

	private readonly ObservableAsPropertyHelper<bool> _usesEthernetLink;

	private readonly CompositeDisposable _cleanup = new();
	private SystemMemoryState memoryState;
	private IReadOnlyList<DriveFileWriteForecast> diskForecasts;

	#endregion Status Bar

	public MetaTimeTagger MetaTimeTagger { get; }

	/// <summary>
	/// Telemetry is sent before the subscriptions are released. A telemetry failure is passed to
	/// the checker and does not prevent cleanup.
	/// </summary>
	public void Dispose()
	{
		try
		{
			this.TrackProfileClosedTelemetryEvent();
		}
		catch (Exception e)
		{
			Checker.ShouldNotBeHere(e);
		}

		this._cleanup.Dispose();
	}

	/// <summary>
	/// Collects a usage snapshot of the open workspace and sends it as one event.
	/// </summary>
	private void TrackProfileClosedTelemetryEvent()
	{
		// Groups dock items by their state, the tuple's second element: two docked and one
		// floating item give two entries with counts 2 and 1, each listing its items' first
		// elements.
		var dockItemsOverview = DockingHelperService.GetDockingItemsOverview()
			.GroupBy(item => item.Item2)
			.Select(group => new MainViewModel.ProfileClosedTelemetryEvent.DockItemsOverview(
				group.Key,
				group.Count(),
				group.Select(item => item.Item1).ToList()))
			.ToList();

		// Only measurements with more than one channel group are listed, for example one with
		// three groups is reported with a trace count of 3.
		var multitraceMeasurements = this._measurementPool.List.Items
			.Where(m => m.Configuration.ChannelGroups.Count > 1)
			.Select(m => new ProfileClosedTelemetryEvent.MultitraceMeasurement(m.Description.ApiName, m.Configuration.ChannelGroups.Count))
			.ToList();

		var measurementsCount = this._measurementPool.Count;
		// A measurement counts as hidden when its configuration is not open.
		var hiddenMeasurementsCount = this._measurementPool.List.Items.Count(m => !m.Configuration.IsOpen);
		// Only available channels that implement IProcessor are counted.
		var processorsCount = this._channelPool.AvailableChannels.List.Items.OfType<IProcessor>().Count();

		this._telemetryService.SendEvent(new ProfileClosedTelemetryEvent(measurementsCount, hiddenMeasurementsCount, processorsCount, dockItemsOverview, multitraceMeasurements));
	}

	/// <summary>
	/// The positional parameters, including the two nested record lists, are the fields that make
	/// up the telemetry event.
	/// </summary>
	private record ProfileClosedTelemetryEvent
		(int MeasurementsCount, int HiddenMeasurementsCount, int ProcessorsCount, IReadOnlyList<ProfileClosedTelemetryEvent.DockItemsOverview> DockItems, IReadOnlyList<ProfileClosedTelemetryEvent.MultitraceMeasurement> MultitraceMeasurements)
		: TelemetryEvent(1)
	{
		public record DockItemsOverview(DockState State, int Count, IList<string> ItemTypes);

		public record MultitraceMeasurement(string BackendMeasurementType, int TraceCount);
	}
}
