/*
 * Base for processor configurations. Each one gets a unique processor id, and the running flag is
 * never serialized.
 */
using LorbeLix.Foundation;
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public abstract class ProcessorConfiguration : ConfigurationBase
{
    [Browsable(false)]
    public int Index { get; set; }

    private bool _isProcessorRunning;

    [Browsable(false)]
    [JsonIgnore]
    public bool IsProcessorRunning
    {
        get => _isProcessorRunning;
        set => this.NotifyPropertyChanged(ref _isProcessorRunning, value);
    }

    public override string Id { get; set; } = MeasurementHelper.CreateUniqueProcessorId();

    [Browsable(false)]
    [JsonIgnore]
    protected override string ChannelGroupRole => "Group";
    
    protected ProcessorConfiguration()
    {
    }

    /// <summary>
    /// Copies by a JSON round trip through the serializer. Because the requested type is
    /// ProcessorConfiguration, unknown channels become placeholders instead of failing. The copy
    /// then gets a fresh id and is marked not running, so it stays distinct from the source.
    /// </summary>
    public ProcessorConfiguration DeepCopy(ConfigurationSerializer serializer)
    {
        var newConfiguration = DeserializeFromJsonString<ProcessorConfiguration>(SerializeToJsonString(serializer),
            serializer, out var hasBreakingChanges);
        newConfiguration.Id = MeasurementHelper.CreateUniqueProcessorId();
        newConfiguration.IsProcessorRunning = false;
        return newConfiguration;
    }
}
