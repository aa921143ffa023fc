using LorbeLix.Graphs;

namespace LorbeLix.Measurements.Base;

public interface IChannelSource : IVertex, System.ComponentModel.INotifyPropertyChanged, IFormattable
{
	/// <summary> A simple, human-readable name, disregarding any technical specificities. </summary>
	string DisplayName { get; set; }

	/// <summary> Whether physical or virtual? </summary>
	ChannelType ChannelType { get; }

	/// <summary> A derived value that is sometimes useful, allowing us to identify the channel within its source. </summary>
	/// <remarks> 
	///	This value is "taken from" <see cref="SourceChannelNumber"/>, but it is altered to be suitable for sorting channels.
	///	</remarks>
	int ChannelNumber { get; }

	/// <summary> A fundamental, constant property of each channel, often near-synonymous with "channel label". </summary>
	int SourceChannelNumber { get; }

	/// <summary> Designates the channel as a test signal, and behaves in special ways as a result. </summary>
	bool IsTestChannel { get; set; }

	/// <summary>
	/// True when the source has more than one head.
	/// </summary>
	bool IsMultiHeaded { get; }

	/// <summary>
	/// The id records which measurement uses the channel. Pair each call with StopChannel using the
	/// same id.
	/// </summary>
	void StartChannel(string measurementId);

	/// <summary>
	/// Releases the channel from the given measurement.
	/// </summary>
	void StopChannel(string measurementId);
}
