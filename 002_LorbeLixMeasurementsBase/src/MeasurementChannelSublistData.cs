/*
 * Plain data holder for a sublist name and its channels, both empty by default.
 */
namespace LorbeLix.Measurements.Base;

public class MeasurementChannelSublistData
{
	public string Name { get; set; } = "";
	public MeasurementChannel[] Channels { get; set; } = [];
}
