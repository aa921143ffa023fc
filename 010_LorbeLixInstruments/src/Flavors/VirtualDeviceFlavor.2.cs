/*
 * Creates a virtual time tagger and starts it before returning it. The backend error for a missing
 * license file or no connected device becomes a user-facing FriendlyException.
 */
using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments.Flavors;

public class VirtualDeviceFlavor : IDeviceFlavor.IVirtual
{
    public override string ToString() => "Virtual Device";

    public TimeTaggerBase OpenDevice()
    {
        TimeTaggerVirtual tagger;
        try
        {
            tagger = TimeTagger.TT.createTimeTaggerVirtual();
        }
        catch (ApplicationException e)
            when (Porcelain.GetBackendMessageId(e.Message).id is BackendMessageId.NoLicenseFileOrNoDeviceConnected)
        {
            throw new FriendlyException(
                "No license file found or no Time Tagger connected.\n\nPlease connect a Time Tagger if you want to use the virtual Time Tagger for the first time.",
                e);
        }

        // Callers receive a tagger on which run has already been called.
        tagger.run(1);

        return tagger;
    }
}
