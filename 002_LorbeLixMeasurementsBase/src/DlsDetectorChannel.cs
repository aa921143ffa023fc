using JetBrains.Annotations;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Instruments;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Detector channel of the DLS simulation; one signal generator gives both its source and its
/// channel number.
/// </summary>
public sealed class DlsDetectorChannel : SimulationVirtualChannel
{
    private readonly DlsSetup _dlsSetup;


    public DlsDetectorChannel([NotNull] DlsSetup dlsSetup)
    {
        DisplayName = "Detector";
        SimulationChannelType = SimulationChannelType.Dls;
        Id = "id-v-dls-detector";
        _dlsSetup = dlsSetup;
        // This does not set the backend channel yet.
        // The creation of the backend channel has to happen somewhere before using it.
    }


    protected override void CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        // The generator is read right after this call, so Initialize has to come first.
        _dlsSetup.Initialize();

        BackendChannelSource = _dlsSetup._dlsSignalGenerator;
        ChannelNumber = _dlsSetup._dlsSignalGenerator.getChannel();

        base.CreateBackendChannel(basedOn: metaTimeTagger);
    }
}
