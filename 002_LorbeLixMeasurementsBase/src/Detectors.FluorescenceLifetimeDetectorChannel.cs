/*
 * Exposes the detector of a fluorescence lifetime setup as a simulated virtual channel, and only
 * code in the same assembly can construct it. Backend creation initializes the setup first. Unlike
 * the laser channel, it then takes the source and the channel number from two different setup
 * members.
 */
namespace LorbeLix.Measurements.Base;

/// <summary>
/// Class used to represent the detector of the <see cref="FluorescenceLifetimeSetup"/>.
/// </summary>
public sealed class FluorescenceLifetimeDetectorChannel : SimulationVirtualChannel
{
    private readonly FluorescenceLifetimeSetup _fluorescenceLifetimeSetup;

    /// <summary>
    /// Initializes a detector channel for the given Fluorescence lifetime experimental setup.
    /// </summary>
    /// <param name="fluorescenceLifetimeSetup">The underlying setup.</param>
    internal FluorescenceLifetimeDetectorChannel(FluorescenceLifetimeSetup fluorescenceLifetimeSetup)
    {
        DisplayName = "Detector";
        SimulationChannelType = Channels.SimulationChannelType.Fluorescence;
        Id = "id-v-fluorescence-lifetime-detector";
        _fluorescenceLifetimeSetup = fluorescenceLifetimeSetup;
    }

    protected override void CreateBackendChannel(Instruments.MetaTimeTagger metaTimeTagger)
    {
        _fluorescenceLifetimeSetup.Initialize();
        // The delayed emission object is the source, while the channel number comes from
        // _emissionRead.
        BackendChannelSource = _fluorescenceLifetimeSetup._emissionDelayed;
        ChannelNumber = _fluorescenceLifetimeSetup._emissionRead.getChannel();

        base.CreateBackendChannel(metaTimeTagger);
    }
}
