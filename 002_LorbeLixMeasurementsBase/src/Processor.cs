/*
 * Builds a Time Tagger processing iterator from a typed configuration and shares it among the
 * measurements that use it. StartChannel records the measurement id, rebuilds the backend when
 * there is none or the DirtTracker reports an acquisition-affecting change, logs the construction
 * and starts it if it is not running. StopChannel removes the id and stops the backend only when
 * no measurement still uses it. The configuration's IsProcessorRunning flag tracks whether any
 * measurement holds the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Base class for the logic behind the
/// <see cref="ProcessorConfiguration">configurations</see>
/// of the <see cref="MeasurementChannel">MeasurementChannels</see>.
/// </summary>
public abstract class Processor<TConfiguration, TBackendProcessor>
    : ReactiveObject, IProcessor
    where TConfiguration : ProcessorConfiguration
    where TBackendProcessor : IteratorBase
{
    private readonly ILogger<Context> _logger = Context.Logger;
    private readonly MetaTimeTagger _metaTimeTagger = InstrumentsContext.MetaTimeTagger;

    /// <summary>
    /// Marks when this processor is changed in a way that should provoke the graph
    /// generation to restart.
    /// </summary>
    public DirtTracker DirtTracker { get; } = new();
    TConfiguration? _configuration = null;
    ReactiveUI.ObservableAsPropertyHelper<string?> _displayName;

    public ChannelType ChannelType { get; } = ChannelType.Virtual;

    public ChannelScopes.ChannelSourceViewModel SourceViewModel { get; }
        = ChannelScopes.VirtualChannelSourceViewModel.Processors;

    protected Processor()
    {
        // Expects to be constructed while exactly one MeasurementFactory construction is in
        // progress.
        Checker.ShouldBe(MeasurementFactory.ConstructionInProgressCount == 1);
    }

    /// <summary>
    /// Attaches the configuration exactly once; a second call fails the MustBe check. The
    /// DirtTracker then watches the configuration, and its acquisition flag is cleared so attaching
    /// does not by itself mark the processor dirty.
    /// </summary>
    private void Initialize(TConfiguration configuration)
    {
        Checker.MustBe(_configuration is null);
        _configuration = configuration.NotNull();

        DirtTracker.Subscribe(_configuration);
        DirtTracker.IsAcquisitionAffected = false;

        // DisplayName follows the configuration's Name, with change notifications raised on the
        // main thread scheduler.
        _displayName = _configuration.WhenAnyValue(cfg => cfg.Name)
            .ToProperty(this, nameof(DisplayName), scheduler: RxSchedulers.MainThreadScheduler);
    }

    protected abstract TBackendProcessor CreateBackendChannel(MetaTimeTagger metaTimeTagger);

    public override string ToString() => ToString(null, null);

    public string ToString(string? format, IFormatProvider? formatProvider)
        => Configuration.Name ?? "";

    public string? DisplayName
    {
        // Falls back to the configuration's Name while the helper has not produced a value.
        get => _displayName.Value ?? Configuration.Name;
        set => Configuration.Name = value;
    }

    public int ChannelNumber { get; }

    public int SourceChannelNumber { get; }

    public bool IsTestChannel { get; set; }

    public bool IsMultiHeaded => Configuration is MultiHeadedProcessorConfiguration;

    public void StartChannel(string measurementId)
    {
        // The set ignores duplicate ids, so a measurement that starts the channel twice is counted
        // once and one StopChannel releases it.
        _usedByMeasurements.Add(measurementId);

        // Rebuilds on first use or after a change flagged as affecting acquisition; the old
        // iterator is disposed first so its resources are released before the replacement is
        // created.
        if (BackendProcessor is null || DirtTracker.IsAcquisitionAffected)
        {
            BackendProcessor?.Dispose();
            // Subclasses that return no parameters get a generic log line instead of the formatted
            // constructor call.
            if (GetCreateBackendChannelParameters() is not { } parameters)
            {
                _logger.LogDebug("Processor {UserProcessorName} ({ConfigurationType}): CreateBackendChannel()",
                    Configuration.Name, Configuration.GetType().Name);
            }
            else
            {
                _logger.LogDebug("{DebugString}", ConstructCreateBackendChannelDebugString(parameters));
            }

            BackendProcessor = CreateBackendChannel(_metaTimeTagger);
            // Clearing the flag lets later starts reuse this iterator until another relevant
            // change.
            DirtTracker.IsAcquisitionAffected = false;
        }

        // A backend already started for another measurement is left running rather than restarted.
        if (!BackendProcessor.isRunning())
        {
            _logger.LogDebug("Processor {UserProcessorName} ({ConfigurationType}): BackendProcessor.start()",
                Configuration.Name, Configuration.GetType().Name);
            BackendProcessor.start();
        }

        Configuration.IsProcessorRunning = true;
    }

    public void StopChannel(string measurementId)
    {
        // Stopping is only expected after a start has created the backend.
        Checker.ShouldBe(BackendProcessor is not null);

        _usedByMeasurements.Remove(measurementId);

        // The backend is stopped only when the last measurement releases it.
        if (!IsChannelInUse)
        {
            _logger.LogDebug("Processor {UserProcessorName} ({ConfigurationType}): BackendProcessor?.stop()",
                Configuration.Name, Configuration.GetType().Name);
            BackendProcessor?.stop();
            Configuration.IsProcessorRunning = false;
        }

        // Running state must match whether any measurement still uses the channel.
        Checker.ShouldBe(IsChannelInUse == Configuration.IsProcessorRunning);
    }

    /// <summary>
    /// Overridden to get debug logging of which parameters had been used when constructing the middle-end.
    /// </summary>
    protected virtual IEnumerable<object>? GetCreateBackendChannelParameters() => null;

    private string ConstructCreateBackendChannelDebugString(IEnumerable<object> parameters)
    {
        // MeasurementChannel parameters use their debug form, and null parameters print as "null".
        var parameterStrings = parameters
            .Select(p => p is MeasurementChannel c ? c.ToDebugString()
                : p is null ? "null"
                : p.ToString())
            .ToList();

        var command = typeof(TBackendProcessor).Name;
        var oneLineParameters = string.Join(", ", parameterStrings);

        var oneLine = $"new {command}({oneLineParameters})";
        // For example, command "Correlation" with parameters "1" and "null" gives "new
        // Correlation(1, null)" (24 characters), which stays on one line. At 64 characters or
        // more, each parameter goes on its own line, indented two spaces.
        if (oneLine.Length < 64)
            return oneLine;

        var parameterIndent = "  ";
        var parameterIndentAtLineBreaks = "\n" + parameterIndent;
        var parameterLines = string.Join(parameterIndentAtLineBreaks, parameterStrings);

        return $"new {command}(\n{parameterIndent}{parameterLines})";
    }

    /// <summary>
    /// Dispose of the backends channel.
    /// Use this instead of setting BackendProcessor to null to allow the process to properly release its resources.
    /// </summary>
    protected void DisposeBackendChannel()
    {
        BackendProcessor?.Dispose();
        BackendProcessor = null;
    }

    public TConfiguration Configuration
        => _configuration;

    ProcessorConfiguration IProcessor.Configuration
        => _configuration!;

    /// <inheritdoc />
    public string Id => Configuration.NotNull().Id;

    /// <inheritdoc />
    public IReadOnlyList<Head> GetTails() => Configuration.GetTails();

    /// <inheritdoc />
    public IReadOnlyList<Head> GetHeads()
        => Enumerable
            .Range(0, (Configuration as MultiHeadedProcessorConfiguration)?.ProcessorHeads.Count ?? 1)
            .Select(index => new Head(this.Id, index))
            .ToArray();

    /// <summary>
    /// Ids of the measurements currently using this channel; IsChannelInUse reads its count.
    /// </summary>
    protected HashSet<string> _usedByMeasurements = [];

    public TBackendProcessor? BackendProcessor { get; protected set; }

    public bool IsChannelInUse => _usedByMeasurements.Count > 0;

    public abstract int GetActualChannelNumber(int headIndex);

    /// <summary>
    /// Releases only the backend iterator; the configuration subscriptions are left as they are.
    /// </summary>
    public void Dispose()
    {
        DisposeBackendChannel();
    }
}
