using LorbeLix.Measurements.Base;
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using DynamicData;

namespace LorbeLix.Measurements.Base;

public abstract class MultiHeadedProcessorConfiguration : ProcessorConfiguration
{
    private IReadOnlyList<IProcessorHead> _processorHeads = [];

    /// <summary>
    /// The heads in graph-index order. The list is replaced as a whole, with change notification,
    /// as heads are added or removed, rather than a fixed list.
    /// </summary>
    [Browsable(false)]
    [JsonIgnore]
    public IReadOnlyList<IProcessorHead> ProcessorHeads
    {
        get => _processorHeads;
        protected set => NotifyPropertyChanged(ref _processorHeads, value);
    }

    /// <summary>
    /// The input channels that feed the given head.
    /// </summary>
    public abstract IEnumerable<MeasurementChannel> GetHeadInputChannels(IProcessorHead head);
}
