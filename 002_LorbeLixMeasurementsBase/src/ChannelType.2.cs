namespace LorbeLix.Measurements.Base;

/// <summary>
/// Explicit values keep the numbering stable if members are reordered.
/// </summary>
public enum ChannelType
{
	/// <summary> Physically detected signal coming from a pin on a Tagger. </summary>
	Physical = 0,
	/// <summary> A combination of physical signals e.g. heralds or delays. </summary>
	Virtual = 1,
	/// <summary> A combination of a physical and a virtual signals, usually a begin or end of something. </summary>
	Synthetic = 2,
}
