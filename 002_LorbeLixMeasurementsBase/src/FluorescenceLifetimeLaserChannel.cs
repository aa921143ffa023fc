using JetBrains.Annotations;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Instruments;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Laser channel of the fluorescence lifetime simulation; it uses the laser object both as source
/// and for the channel number.
/// </summary>
public sealed class FluorescenceLifetimeLaserChannel : SimulationVirtualChannel
{
    private readonly FluorescenceLifetimeSetup _fluorescenceLifetimeSetup;


    public FluorescenceLifetimeLaserChannel([NotNull] FluorescenceLifetimeSetup fluorescenceLifetimeSetup)
    {
        DisplayName = "Laser";
        SimulationChannelType = SimulationChannelType.Fluorescence;
        Id = "id-v-fluorescence-lifetime-laser";
        _fluorescenceLifetimeSetup = fluorescenceLifetimeSetup;
        // This does not set the backend channel yet.
        // The creation of the backend channel has to happen somewhere before using it.
    }


    protected override void CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        // The setup must be initialized before _laser is read, or the source and channel number
        // are taken from it too early.
        _fluorescenceLifetimeSetup.Initialize();

        BackendChannelSource = _fluorescenceLifetimeSetup._laser;
        ChannelNumber = _fluorescenceLifetimeSetup._laser.getChannel();

        base.CreateBackendChannel(basedOn: metaTimeTagger);
    }
}
