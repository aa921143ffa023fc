/*
 * Exposes the detector of a DLS setup as a simulated virtual channel. On backend creation the
 * setup is initialized first. Then its DLS signal generator supplies both the channel source and
 * the channel number before the base implementation runs.
 */
namespace LorbeLix.Measurements.Base;

/// <summary>
/// Class used to represent the detector of the <see cref="DlsSetup"/>.
/// </summary>
public sealed class DlsDetectorChannel : SimulationVirtualChannel
{
    private readonly DlsSetup _dlsSetup;

    /// <summary>
    /// Initializes a detector channel for the given DLS experimental setup.
    /// </summary>
    /// <param name="dlsSetup">The underlying setup.</param>
    public DlsDetectorChannel(DlsSetup dlsSetup)
    {
        DisplayName = "Detector";
        SimulationChannelType = Channels.SimulationChannelType.Dls;
        Id = "id-v-dls-detector";
        _dlsSetup = dlsSetup;
    }

    protected override void CreateBackendChannel(Instruments.MetaTimeTagger metaTimeTagger)
    {
        _dlsSetup.Initialize();
        BackendChannelSource = _dlsSetup._dlsSignalGenerator;
        ChannelNumber = _dlsSetup._dlsSignalGenerator.getChannel();

        base.CreateBackendChannel(metaTimeTagger);
    }
}
