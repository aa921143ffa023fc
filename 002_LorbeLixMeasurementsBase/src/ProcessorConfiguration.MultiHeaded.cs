using LorbeLix.Measurements.Base;
using System;
using DynamicData;

namespace LorbeLix.Measurements.Base;

public abstract class MultiHeadedProcessorConfiguration : ProcessorConfiguration
{
    /// <summary>
    /// Emits change sets as heads are added or removed, rather than a fixed list.
    /// </summary>
    public abstract IObservable<IChangeSet<IProcessorHead>> GetProcessorHeadsObservable();
}
