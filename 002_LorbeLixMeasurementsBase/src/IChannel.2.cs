using System.ComponentModel;
using LorbeLix.Graphs;
using LorbeLix.Measurements.Base.ChannelScopes;

namespace LorbeLix.Measurements.Base;

/// <summary> A signal with a simple event-rate attribute. </summary>
public interface IChannel : IChannelSource, IVertex, INotifyPropertyChanged, IFormattable
{
	/// <summary> Whether the channel is actively being used by any measurement. </summary>
	/// <remarks> That means, this property should be false for all channels at the time that a measurement starts. </remarks>
	bool IsChannelInUse { get; }

	/// <summary>
	/// Device or virtual group this channel belongs to. It decides naming prefixes and sort order.
	/// </summary>
	ChannelSourceViewModel SourceViewModel { get; }
}
