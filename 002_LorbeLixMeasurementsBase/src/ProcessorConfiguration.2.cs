/*
 * Base for processor configurations, giving each new instance a unique id and tracking a running
 * flag that is never serialized. DeepCopy clones through a JSON round trip, then gives the copy
 * its own id and a stopped state.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public abstract class ProcessorConfiguration : ConfigurationBase
{
    [Browsable(false)]
    public int Index { get; set; }

    public override string Id { get; set; } = MeasurementHelper.CreateUniqueProcessorId();

    [Browsable(false)]
    [JsonIgnore]
    public bool IsProcessorRunning
    {
        get => _isProcessorRunning; 
        set => NotifyPropertyChanged(ref _isProcessorRunning, value);
    }
    private bool _isProcessorRunning;

    public ProcessorConfiguration DeepCopy(ConfigurationSerializer serializer)
    {
        // Deserializing as ProcessorConfiguration lets channel references to missing channels
        // become placeholders.
        var clone = DeserializeFromJsonString<ProcessorConfiguration>(SerializeToJsonString(serializer), serializer, out var _);
        // Reassigned so the copy never shares an id with its source.
        clone.Id = MeasurementHelper.CreateUniqueProcessorId();
        clone.IsProcessorRunning = false;
        return clone;
    }
}
