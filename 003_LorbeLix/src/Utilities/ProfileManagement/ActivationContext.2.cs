/*
 * Loads the full profile behind a preview for the paired device, running the load on the thread
 * pool.
 */
using System.Threading.Tasks;
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Utilities.ProfileManagement;

public record ActivationContext(IDeviceFlavor Device, IProfilePreview Profile)
{
    public Task<IProfile> Activate()
    {
        return Task.Run(() => Profile.LoadFullProfile(Device));
    }
}
