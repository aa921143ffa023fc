/*
 * Opens the software-simulated time tagger. The backend's no-license-or-no-device error becomes a
 * FriendlyException with guidance, while other creation errors keep propagating.
 */
using LorbeLix.Foundation;
using ElriVik.TimeTagger;
using System;

namespace LorbeLix.Instruments.Flavors;
public class VirtualDeviceFlavor : IDeviceFlavor.IVirtual
{
    public override string ToString()
    {
        return "Virtual Device";
    }

    public TimeTaggerBase OpenDevice()
    {
        TimeTaggerVirtual instance;
        try
        {
            instance = TT.createTimeTaggerVirtual();
        }
        catch (ApplicationException e)
        {
            // Check whether the error is about license or no device.
            var (id, _) = Porcelain.GetBackendMessageId(e.Message);
            // Only that one backend message id is translated. Any other ApplicationException is
            // rethrown with throw; so its original stack trace is kept.
            if (id is not BackendMessageId.NoLicenseFileOrNoDeviceConnected)
            {
                throw;
            }

            throw new FriendlyException(
                "No license file found or no Time Tagger connected.\n\nPlease connect a Time Tagger if you want to use the virtual Time Tagger for the first time.",
                e);
        }
        instance.run(1);
        return instance;
    }
}
