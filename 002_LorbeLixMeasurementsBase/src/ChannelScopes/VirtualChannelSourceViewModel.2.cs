/*
 * Hands out virtual channel sources as shared instances, one per description, held in a static
 * thread-safe pool. Repeated requests for the same description return the same object. Virtual
 * sources sort before physical ones, and by ordinal comparison of descriptions among other
 * sources.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace LorbeLix.Measurements.Base.ChannelScopes;

[DebuggerDisplay("[ {Description} ]")]
public class VirtualChannelSourceViewModel : ChannelSourceViewModel
{
	private static readonly ConcurrentDictionary<string, VirtualChannelSourceViewModel> _pool = new();

	public static VirtualChannelSourceViewModel Named(string description)
	{
		return _pool.GetOrAdd(description, d => new VirtualChannelSourceViewModel(d));
	}

	public static VirtualChannelSourceViewModel Processors => Named("Processors");

	public override string Description { get; }

	/// <summary>
	/// Private, so instances are created only through the pool in Named.
	/// </summary>
	private VirtualChannelSourceViewModel(string description)
	{
		Description = description;
	}

	public override int CompareTo(object obj)
	{
		return obj switch
		{
			PhysicalChannelSourceViewModel _ => -1,
			ChannelSourceViewModel other => string.Compare(Description, other.Description, StringComparison.Ordinal),
			_ => throw new ArgumentException("Object is not a ChannelSourceViewModel")
		};
	}
}
