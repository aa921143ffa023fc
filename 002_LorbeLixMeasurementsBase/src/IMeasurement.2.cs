using System.ComponentModel;
using LorbeLix.Graphs;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;


/// <summary> A generic thing that can produce charts. </summary>
public interface IMeasurement : IMeasurementOrProcessor, IVertex, INotifyPropertyChanged, IDisposable
{
	/// <summary>
	/// Latest acquired data for charting.
	/// </summary>
	DataFrame CurrentData { get; }

	/// <summary> Can this measurement start, given its current state? </summary>
	IObservable<bool> CanStart { get; }
	/// <summary> Can this measurement pause, given its current state? </summary>
	IObservable<bool> CanPause { get; }
	/// <summary> Can this measurement restart, given its current state? </summary>
	IObservable<bool> CanRestart { get; }

	/// <summary>
	/// Tracks unsaved changes to this measurement.
	/// </summary>
	DirtTracker DirtTracker { get; }
	Configuration Configuration { get; }

	/// <summary> Dynamic information about any current or ongoing capture. </summary>
	MeasurementState State { get; }

	/// <summary> Duration of capture so far (when running) or total (when error or finished). </summary>
	long CaptureDuration { get; }

	/// <summary>
	/// Static description of the measurement kind.
	/// </summary>
	MeasurementDescription Description { get; }

	/// <summary>
	/// Monitor channels as they were when the capture started. Later channel edits do not change
	/// it.
	/// </summary>
	public ChannelCollectionSnapshot MonitorChannelsAtStart { get; } 

	/// <summary>
	/// Main channels as they were when the capture started.
	/// </summary>
	public ChannelCollectionSnapshot MainChannelsAtStart { get; }

	/// <summary>
	/// With clearData set to true, previously acquired data is discarded before capture.
	/// </summary>
	void Start(bool clearData = false);
	void Stop();
	/// <summary> A more extreme way to Stop. Should cause the measurement to be put into a terminal state quickly. </summary>
	void Abort();
	/// <summary>
	/// Stops, then starts capturing again.
	/// </summary>
	void Restart();
	/// <summary> The measurement will free resources and Dispose. </summary>
	void Delete();

	/// <summary> If set to <c>true</c>, there's a way to abort the measurement. </summary>
	bool IsAbortAvailable { get; set; }

	/// <summary> Writes main data to the HDF5 file at the specified file path. </summary>
	void ExportMainData(string filepath);

	/// <summary> Writes monitor channels data to the HDF5 file at the specified file path. </summary>
	void ExportMonitorData(string filepath);
}
