using System.ComponentModel;

namespace LorbeLix.Measurements.Base.Channels;

/// <summary>
/// Represents the types of channels available for simulation.
/// Each channel type is associated with a specific scientific or technical use case.
/// </summary>
public enum SimulationChannelType
{
	/// <summary>
	/// Description text is the label shown for the option.
	/// </summary>
	[Description("Antibunching")]
	Antibunching,
	/// <summary>
	/// Shown as "Histogram Fluorescence", not the member name.
	/// </summary>
	[Description("Histogram Fluorescence")]
	Fluorescence,
	/// <summary>
	/// Shown as "DLS".
	/// </summary>
	[Description("DLS")]
	Dls
}
