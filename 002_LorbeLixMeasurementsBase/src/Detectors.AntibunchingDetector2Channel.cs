/*
 * Exposes detector 2 of an antibunching setup as a simulated virtual channel. Backend creation
 * follows the same order as detector 1: initialize the setup, take its signal splitter as the
 * source, then the channel number. The two channels differ only in that this one reads the number
 * from the second simulated detector.
 */
namespace LorbeLix.Measurements.Base;

/// <summary>
/// Class used to represent the simulated detector with id 2 of the <see cref="AntibunchingSetup"/>.
/// </summary>
public sealed class AntibunchingDetector2Channel : SimulationVirtualChannel
{
    private readonly AntibunchingSetup _antibunchingSetup;

    /// <summary>
    /// Initializes a detector channel for the given antibunching experimental setup.
    /// </summary>
    /// <param name="antibunchingSetup">The underlying setup.</param>
    public AntibunchingDetector2Channel(AntibunchingSetup antibunchingSetup)
    {
        DisplayName = "Detector 2";
        SimulationChannelType = Channels.SimulationChannelType.Antibunching;
        Id = "id-v-antibunching-detector-2";
        _antibunchingSetup = antibunchingSetup;
    }

    protected override void CreateBackendChannel(Instruments.MetaTimeTagger metaTimeTagger)
    {
        _antibunchingSetup.Initialize();
        BackendChannelSource = _antibunchingSetup._signalSplitter;
        ChannelNumber = _antibunchingSetup._simDetector2.getChannel();

        base.CreateBackendChannel(metaTimeTagger);
    }
}
