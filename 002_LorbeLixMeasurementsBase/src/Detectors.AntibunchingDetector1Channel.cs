/*
 * Exposes detector 1 of an antibunching setup as a simulated virtual channel with a fixed name,
 * type and Id. Creating the backend channel initializes the shared setup, makes its signal
 * splitter the channel source and takes the channel number from the first simulated detector, then
 * hands over to the base implementation.
 */
namespace LorbeLix.Measurements.Base;

/// <summary>
/// Class used to represent the simulated detector with id 1 of the <see cref="AntibunchingSetup"/>.
/// </summary>
public sealed class AntibunchingDetector1Channel : SimulationVirtualChannel
{
    private readonly AntibunchingSetup _antibunchingSetup;

    /// <summary>
    /// Initializes a detector channel for the given antibunching experimental setup.
    /// </summary>
    /// <param name="antibunchingSetup">The underlying setup.</param>
    public AntibunchingDetector1Channel(AntibunchingSetup antibunchingSetup)
    {
        DisplayName = "Detector 1";
        SimulationChannelType = Channels.SimulationChannelType.Antibunching;
        Id = "id-v-antibunching-detector-1";
        _antibunchingSetup = antibunchingSetup;
    }

    protected override void CreateBackendChannel(Instruments.MetaTimeTagger metaTimeTagger)
    {
        // Runs before any member of the setup is read.
        _antibunchingSetup.Initialize();
        BackendChannelSource = _antibunchingSetup._signalSplitter;
        ChannelNumber = _antibunchingSetup._simDetector1.getChannel();

        base.CreateBackendChannel(metaTimeTagger);
    }
}
