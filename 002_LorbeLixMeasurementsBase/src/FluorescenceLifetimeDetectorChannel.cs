using JetBrains.Annotations;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Instruments;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Detector channel of the fluorescence lifetime simulation, which can only be built inside this
/// assembly.
/// </summary>
public sealed class FluorescenceLifetimeDetectorChannel : SimulationVirtualChannel
{
    private readonly FluorescenceLifetimeSetup _fluorescenceLifetimeSetup;


    internal FluorescenceLifetimeDetectorChannel([NotNull] FluorescenceLifetimeSetup fluorescenceLifetimeSetup)
    {
        DisplayName = "Detector";
        SimulationChannelType = SimulationChannelType.Fluorescence;
        Id = "id-v-fluorescence-lifetime-detector";
        _fluorescenceLifetimeSetup = fluorescenceLifetimeSetup;
        // This does not set the backend channel yet.
        // The creation of the backend channel has to happen somewhere before using it.
    }


    protected override void CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        _fluorescenceLifetimeSetup.Initialize();

        // The source is the delayed emission, while the channel number comes from _emissionRead,
        // so these two members differ here.
        BackendChannelSource = _fluorescenceLifetimeSetup._emissionDelayed;
        ChannelNumber = _fluorescenceLifetimeSetup._emissionRead.getChannel();

        base.CreateBackendChannel(basedOn: metaTimeTagger);
    }
}
