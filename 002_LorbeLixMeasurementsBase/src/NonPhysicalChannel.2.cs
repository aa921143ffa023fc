using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Instances of this class provide access to non-physical channels. Most of these channels correspond to
/// processors which are already wired in the backend API.
/// </summary>
public abstract class NonPhysicalChannel : ChannelBase
{
  /// <summary>
  /// Gets the inherited backend channel as associated measurment to start and stop the backend channel.
  /// </summary>
  public IteratorBase? BackendChannelSource { get; protected set; }


  /// <summary>
  /// Initializes a new instance of <see cref="NonPhysicalChannel"/>. Default ctor used by Serialization.
  /// </summary>
  protected NonPhysicalChannel()
  {
  }

  /// <inheritdoc />
  protected NonPhysicalChannel(string displayName, int channelNumber, ChannelType channelType, IteratorBase associatedMeasurement, string id)
    : base(displayName, channelNumber, channelType, id)
  {
    // Physical channels are handled elsewhere; this base only wraps derived sources backed by an
    // iterator.
    Checker.MustBe(channelType != ChannelType.Physical, "channelType != ChannelType.Physical");
    BackendChannelSource = associatedMeasurement;
  }

  /// <inheritdoc />
  public override string ToString()
  {
    return DisplayName ?? "";
  }

  /// <summary>
  /// Creates a backend channel for a non-physical channel. The backend channel is created only once and does not need
  /// to be recreated if the same channel is used in successive measurements. Unfortunately, the backend channel stops
  /// recording when the measurement is terminated. This forces the implementation to rewire the backend channel again.
  /// </summary>
  protected virtual void CreateBackendChannel(MetaTimeTagger metaTimeTagger)
  {
    // The default implementation only stops the existing source; derived classes override this to
    // wire a new one.
    BackendChannelSource!.stop();
    _logger.LogDebug($"Created {DisplayName}. But some properties were ignored. Fix CreateBackendMethod.");
  }

  /// <inheritdoc />
  public override void StartChannel(string measurementId)
  {
    base.StartChannel(measurementId);
    // A disposed source is null here, so a reused channel recreates it before starting.
    if(BackendChannelSource == null)
      CreateBackendChannel(InstrumentsContext.MetaTimeTagger);
    // Starting only when not running lets several measurements share one backend source without
    // restarting it.
    if(!BackendChannelSource.NotNull().isRunning())
      BackendChannelSource.NotNull().start();
  }

  /// <inheritdoc />
  public override void StopChannel(string measurementId)
  {
    // The backend source is stopped before the base bookkeeping runs and is kept, so a later start
    // can reuse it.
    BackendChannelSource?.stop();
    base.StopChannel(measurementId);
  }

  /// <summary>
  /// Gets called to stop the underlying backend channel.
  /// </summary>
  /// <remarks>
  /// The backend channel stops when the measurement is terminated, but the instance still exists.
  /// When a non-physical channel is reused in a new measurement, it should be properly restarted.
  /// This includes the recreation of the backend channel.
  /// </remarks>
  protected virtual void DisposeBackendChannel()
  {
    BackendChannelSource?.Dispose();
    // Clearing the reference makes the next StartChannel recreate the backend channel.
    BackendChannelSource = null;
  }
}
