using JetBrains.Annotations;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Instruments;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Channel for the first detector of the antibunching simulation; its backend channel exists only
/// after CreateBackendChannel runs.
/// </summary>
public sealed class AntibunchingDetector1Channel : SimulationVirtualChannel
{
    private readonly AntibunchingSetup _antibunchingSetup;


    public AntibunchingDetector1Channel([NotNull] AntibunchingSetup antibunchingSetup)
    {
        DisplayName = "Detector 1";
        SimulationChannelType = SimulationChannelType.Antibunching;
        Id = "id-v-antibunching-detector-1";
        _antibunchingSetup = antibunchingSetup;
        // This does not set the backend channel yet.
        // The creation of the backend channel has to happen somewhere before using it.
    }


    protected override void CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        // Initialize runs before its members are read, because the splitter and simulated detector
        // are used right after it; both detector channels call it on the same setup.
        _antibunchingSetup.Initialize();

        // Both detector channels use the same splitter as their source and differ only in the
        // channel number taken from their own simulated detector.
        BackendChannelSource = _antibunchingSetup._signalSplitter;
        ChannelNumber = _antibunchingSetup._simDetector1.getChannel();

        base.CreateBackendChannel(basedOn: metaTimeTagger);
    }
}

/// <summary>
/// Second antibunching detector; it matches Detector1 except that its channel number comes from
/// _simDetector2.
/// </summary>
public sealed class AntibunchingDetector2Channel : SimulationVirtualChannel
{
    private readonly AntibunchingSetup _antibunchingSetup;


    public AntibunchingDetector2Channel(AntibunchingSetup antibunchingSetup)
    {
        DisplayName = "Detector 2";
        SimulationChannelType = SimulationChannelType.Antibunching;
        Id = "id-v-antibunching-detector-2";
        _antibunchingSetup = antibunchingSetup;
        // This does not set the backend channel yet.
        // The creation of the backend channel has to happen somewhere before using it.
    }


    protected override void CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        // Initialize runs before the setup members are read; Detector1 calls it on the same setup
        // too.
        _antibunchingSetup.Initialize();

        BackendChannelSource = _antibunchingSetup._signalSplitter;
        ChannelNumber = _antibunchingSetup._simDetector2.getChannel();

        base.CreateBackendChannel(basedOn: metaTimeTagger);
    }
}
