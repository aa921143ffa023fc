/*
 * Exposes the laser of a fluorescence lifetime setup as a simulated virtual channel with a fixed
 * name, type and Id. On backend creation the setup is initialized first. Then its laser object
 * supplies both the channel source and the channel number before the base implementation runs.
 */
namespace LorbeLix.Measurements.Base;

/// <summary>
/// Class used to represent the laser channel of the <see cref="FluorescenceLifetimeSetup"/>.
/// </summary>
public sealed class FluorescenceLifetimeLaserChannel : SimulationVirtualChannel
{
    private readonly FluorescenceLifetimeSetup _fluorescenceLifetimeSetup;

    /// <summary>
    /// Initializes a new instance of the <see cref="FluorescenceLifetimeLaserChannel"/> class.
    /// </summary>
    /// <param name="fluorescenceLifetimeSetup">The underlying setup.</param>
    public FluorescenceLifetimeLaserChannel(FluorescenceLifetimeSetup fluorescenceLifetimeSetup)
    {
        DisplayName = "Laser";

        SimulationChannelType = Channels.SimulationChannelType.Fluorescence;
        Id = "id-v-fluorescence-lifetime-laser";
        _fluorescenceLifetimeSetup = fluorescenceLifetimeSetup;
    }

    protected override void CreateBackendChannel(Instruments.MetaTimeTagger metaTimeTagger)
    {
        // Called before _laser is read from the setup.
        _fluorescenceLifetimeSetup.Initialize();
        BackendChannelSource = _fluorescenceLifetimeSetup._laser;
        ChannelNumber = _fluorescenceLifetimeSetup._laser.getChannel();

        base.CreateBackendChannel(metaTimeTagger);
    }
}
