/*
 * Wraps a backend processor as a virtual channel that several measurements can share. Initialize
 * binds the configuration, mirrors its channels that have an assigned Channel as Head tails on the
 * main thread, and tracks the display name. StartChannel records the calling measurement id,
 * recreates the backend when it is missing or the DirtTracker reports acquisition-affecting
 * changes, and starts it. StopChannel removes the id and stops the backend only once no id
 * remains. The id set serves as the shared usage count, and Configuration.IsProcessorRunning
 * mirrors it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base.ChannelScopes;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements.Base;

public abstract class Processor<TConfiguration, TBackendProcessor> : ReactiveObject, IProcessor
    where TConfiguration : ProcessorConfiguration
    where TBackendProcessor : IteratorBase
{
    private readonly ILogger<Context> _logger = Context.Logger;
    private readonly MetaTimeTagger _metaTimeTagger = InstrumentsContext.MetaTimeTagger;
    private TConfiguration _configuration = null!; // Init in Initialize(...)
    /// <summary>
    /// Because this is a set, a measurement that starts twice is counted once, and a single
    /// StopChannel releases it.
    /// </summary>
    protected HashSet<string> _usedByMeasurements = [];
    
    private ReadOnlyObservableCollection<Head> _tails = null!; // Init in Initialize(...)
    private ObservableAsPropertyHelper<string> _displayName = null!; // Init in Initialize(...)

    public DirtTracker DirtTracker { get; } = new();

    public bool IsMultiHeaded => this.Configuration is MultiHeadedProcessorConfiguration;

    ProcessorConfiguration IProcessor.Configuration => _configuration;

    public TConfiguration Configuration => _configuration;

    public string Id => Configuration.NotNull().Id;

    /// <summary>Children of the Vertex, who should receive incoming data. </summary>
    public ReadOnlyObservableCollection<Head> Tails => _tails;

    /// <summary>Reference to the object, that processes incoming data. Can be null, to discard data and avoid any computational overhead. </summary>
    public TBackendProcessor? BackendProcessor { get; protected set; }

    protected Processor()
    {
        // The check expects the constructor to run while exactly one MeasurementFactory
        // construction is in progress.
        Checker.ShouldBe(MeasurementFactory.ConstructionInProgressCount == 1);
    }

    private void Initialize(TConfiguration configuration)
    {
        // The guard permits a single initialization, so a second call fails Checker.MustBe.
        Checker.MustBe(_configuration is null);
        _configuration = configuration.NotNull();
        
        DirtTracker.Subscribe(_configuration);
        // The flag is cleared after subscribing, so the initial configuration does not count as a
        // pending change. The first StartChannel still builds the backend, because
        // BackendProcessor is null at that point.
        DirtTracker.IsAcquisitionAffected = false;

        // AutoRefresh re-runs the filter and transform when Channel or ChannelHeadIndex changes.
        // Passing true to Transform rebuilds the Head on each refresh. Entries without a Channel
        // are dropped, and Tails updates arrive on the main thread.
        _configuration.AllChannels
            .Connect()
            .AutoRefreshOnObservable(measurementChannel =>
                measurementChannel.WhenAnyValue(ch => ch.Channel, ch => ch.ChannelHeadIndex))
            .Filter(measurementChannel => measurementChannel.Channel != null)
            .Transform(measurementChannel => measurementChannel.ToHead(), true)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _tails)
            .Subscribe();

        _displayName = _configuration
            .WhenAnyValue(cfg => cfg.Name)
            .ToProperty(this, nameof(DisplayName), scheduler: RxSchedulers.MainThreadScheduler);
    }

    public override string ToString() => ToString(null, null);

    public string ToString(string? format, IFormatProvider? formatProvider) =>
        Configuration.Name ?? string.Empty;


    public string DisplayName
    {
        // Until the helper has produced a value, the configuration name is returned directly.
        get => _displayName.Value ?? Configuration.Name;
        set => Configuration.Name = value;
    }
    
    #region Observable Channel

    public int ChannelNumber { get; }
    public int SourceChannelNumber { get; }
    public ChannelType ChannelType { get; } = ChannelType.Virtual;
    public bool IsTestChannel { get; set; }
    public ChannelSourceViewModel SourceViewModel { get; } =
        VirtualChannelSourceViewModel.Processors;

    /// <param name="measurementId">Needed to check if any other measurement needs the processor started.</param>
    public void StartChannel(string measurementId)
    {
        _usedByMeasurements.Add(measurementId);
        
        // The old backend is disposed before a replacement is created, so only one instance exists
        // at a time.
        if (BackendProcessor is null || DirtTracker.IsAcquisitionAffected)
        {
            BackendProcessor?.Dispose();

            // The parameters are used only to build the debug log line. The backend itself comes
            // from CreateBackendChannel.
            var backendChannelParameters = GetCreateBackendChannelParameters();

            if (backendChannelParameters is null)
            {
                _logger.LogDebug("{Name}: CreateBackendChannel()", Configuration.Name);
            }
            else
            {
                _logger.LogDebug("{DebugString}", ConstructCreateBackendChannelDebugString(backendChannelParameters));
            }

            BackendProcessor = CreateBackendChannel(_metaTimeTagger);
            DirtTracker.IsAcquisitionAffected = false;
        }

        // Another measurement may already have started the backend, so start is called only when
        // it is not running.
        if (BackendProcessor.isRunning() == false)
        {
            _logger.LogDebug("{Name}: BackendProcessor.start()", Configuration.Name);
            BackendProcessor.start();
        }
        Configuration.IsProcessorRunning = true;
    }

    public void StopChannel(string measurementId)
    {
        Checker.ShouldBe(BackendProcessor is not null);
        _usedByMeasurements.Remove(measurementId);
        
        // Example: measurements A and B start, then A stops; the set holds {B} and the backend
        // keeps running. When B stops, the set is empty, so the backend stops and the flag becomes
        // false.
        if (IsChannelInUse == false)
        {
            _logger.LogDebug("{Name}: BackendProcessor?.stop()", Configuration.Name);
            BackendProcessor?.stop();
            Configuration.IsProcessorRunning = false;
        }
        Checker.ShouldBe(IsChannelInUse == Configuration.IsProcessorRunning);
    }

    /// <summary>Default to <see langword="null"/></summary>
    protected virtual IEnumerable<object>? GetCreateBackendChannelParameters() => null;

    private string ConstructCreateBackendChannelDebugString(IEnumerable<object> parameters)
    {
        var parameterStrings =
            parameters.Select(p => p switch
            {
                MeasurementChannel measurementChannel => measurementChannel.ToDebugString(),
                null => "null",
                _ => p.ToString()
            }).ToList();
        string instance = typeof(TBackendProcessor).Name;
        var ps = string.Join(", ", parameterStrings);
        var oneLiner = $"new {instance}({ps})";
        // Short calls stay on one line, as in "new Foo(a, b)" at 13 characters. At 64 characters
        // or more, each parameter goes on its own line with a two-space indent.
        if (oneLiner.Length < 64)
        {
            return oneLiner;
        }
        const string indent = "  ";
        ps = string.Join("\n" + indent, parameterStrings);
        var multiLiner = $"new {instance}(\n{indent}{ps})";
        return multiLiner;
    }

    protected abstract TBackendProcessor CreateBackendChannel(MetaTimeTagger metaTimeTagger);

    protected void DisposeBackendChannel()
    {
        BackendProcessor?.Dispose();
        // Setting the field to null makes the next StartChannel create a fresh backend.
        BackendProcessor = null;
    }

    public abstract int GetActualChannelNumber(int headIndex);

    #endregion

    #region IChannelSingleChannel

    public bool IsChannelInUse => _usedByMeasurements.Count > 0;

    #endregion

    #region IDisposable

    public void Dispose()
    {
        DisposeBackendChannel();
    }

    #endregion
}
