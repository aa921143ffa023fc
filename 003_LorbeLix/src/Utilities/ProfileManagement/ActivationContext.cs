/*
 * Pairs a device with a profile preview and loads the full profile on a thread-pool thread.
 */
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Utilities.ProfileManagement;

public record ActivationContext(IDeviceFlavor Device, IProfilePreview Profile)
{
  public Task<IProfile> Activate()
  {
    return Task.Run(() => Profile.LoadFullProfile(Device));
  }
}
