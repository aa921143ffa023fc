namespace LorbeLix.Measurements.Base;

public interface IProcessor : IMeasurementOrProcessor, IChannel
{
	/// <summary>
	/// Processor-specific settings. They hide the base Configuration.
	/// </summary>
	ProcessorConfiguration Configuration { get; }

	/// <summary>  Returns the actual channel number of the head at the specified index. </summary>
	int GetActualChannelNumber(int headIndex);

	/// <summary>
	/// Tracks unsaved changes to this processor.
	/// </summary>
	public DirtTracker DirtTracker { get; }
}
