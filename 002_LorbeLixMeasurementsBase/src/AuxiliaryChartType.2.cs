namespace LorbeLix.Measurements.Base;

/// <summary>
/// Kind of auxiliary chart a measurement offers beside its main chart.
/// </summary>
public enum AuxiliaryChartType
{
	/// <summary> The measurement tracks a total event count. For example, for the Test Signal Counter. </summary>
	Counter,

	/// <summary> The measurement tracks an event rate. For example, for the Frequency Counter. </summary>
	FrequencyCounter,
}
