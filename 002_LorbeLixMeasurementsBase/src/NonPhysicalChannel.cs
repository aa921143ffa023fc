/*
 * Base for non-physical channels fed by a backend iterator: starting creates the source when there
 * is none and starts it if it is not running, stopping halts it before the base bookkeeping, and
 * disposal releases the source and clears it.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public abstract class NonPhysicalChannel
    : ChannelBase
{
    public ElriVik.TimeTagger.IteratorBase? BackendChannelSource { get; protected set; }

    protected NonPhysicalChannel() { }

    protected NonPhysicalChannel(string displayName, int channelNumber, ChannelType channelType, ElriVik.TimeTagger.IteratorBase associatedMeasurement, string id)
        : base(displayName, channelNumber, channelType, id)
    {
        // Only virtual channel types are accepted here; a Physical type fails the check.
        Checker.MustBe(channelType != ChannelType.Physical);
        this.BackendChannelSource = associatedMeasurement;
    }

    public override string ToString() => this.DisplayName ?? "";

    protected virtual void CreateBackendChannel(Instruments.MetaTimeTagger metaTimeTagger)
    {
        this.BackendChannelSource!.stop();
        this._logger.LogDebug("Created channel {UserChannelName}. But some properties were ignored. Fix CreateBackendMethod", this.DisplayName);
    }


    public override void StartChannel(string measurementId)
    {
        base.StartChannel(measurementId);
        // The shared meta time tagger is passed to the overridable CreateBackendChannel, and the
        // source is then started only if it is not already running.
        if (this.BackendChannelSource == null)
            CreateBackendChannel(Instruments.InstrumentsContext.MetaTimeTagger);

        if (this.BackendChannelSource.NotNull().isRunning() == false)
            this.BackendChannelSource.NotNull().start();
    }

    public override void StopChannel(string measurementId)
    {
        this.BackendChannelSource?.stop();
        base.StopChannel(measurementId);
    }

    protected virtual void DisposeBackendChannel()
    {
        this.BackendChannelSource?.Dispose();
        // Clearing the reference makes the next StartChannel call CreateBackendChannel again
        // instead of reusing a disposed source.
        this.BackendChannelSource = null;
    }
}
