/*
 * Provides named virtual channel sources, kept in a process-wide pool so that each description
 * maps to exactly one instance. Virtual sources sort before physical ones, and among themselves by
 * ordinal comparison of their descriptions.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace LorbeLix.Measurements.Base.ChannelScopes;

[DebuggerDisplay($"[ {{{nameof(Description)}}} ]")]
public class VirtualChannelSourceViewModel : ChannelSourceViewModel
{
    private static readonly ConcurrentDictionary<string, VirtualChannelSourceViewModel> _pool = new();

    public static VirtualChannelSourceViewModel Named(string description)
    {
        // Under contention GetOrAdd may run the factory more than once, but only one instance is
        // stored and returned for each description.
        return _pool.GetOrAdd(description, d => new VirtualChannelSourceViewModel(d));
    }

    // Prevent others from adding non-pool instances.
    VirtualChannelSourceViewModel(string description)
    {
        Description = description;
    }

    public override string Description { get; }

    public override int CompareTo(object obj)
    {
        return obj switch
        {
            PhysicalChannelSourceViewModel _  => -1,
            ChannelSourceViewModel csvm => string.Compare(Description, csvm.Description, StringComparison.Ordinal),
            _                           => throw new ArgumentException("Object is not a ChannelSourceViewModel")
        };
    }

    /// <summary>
    /// Each access goes through the pool, so it always returns the same instance.
    /// </summary>
    public static VirtualChannelSourceViewModel Processors => Named("Processors");
}
