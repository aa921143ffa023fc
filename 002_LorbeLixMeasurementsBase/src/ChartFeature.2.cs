namespace LorbeLix.Measurements.Base;

/// <summary> Certain features that a measurement may support. </summary>
public enum ChartFeature
{
	/// <summary>
	/// Logarithmic X axis supported.
	/// </summary>
	LogX,
	/// <summary>
	/// Logarithmic Y axis supported.
	/// </summary>
	LogY,
	/// <summary>
	/// Axes kept at a fixed aspect ratio.
	/// </summary>
	FixedRatio,
	Legend,
	/// <summary>
	/// Data can be shown over time.
	/// </summary>
	TimeTrace,
	/// <summary> Default <see cref="SubchartType"/> to be shown. </summary>
	DefaultSubchart,
	/// <summary> Whether the measurement can export the data acquired, in HDF5 format. </summary>
	ExportMainData,
}
