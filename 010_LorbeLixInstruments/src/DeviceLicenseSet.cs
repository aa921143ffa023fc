/*
 * Holds a device's permanent licence and an optional temporary one, and derives which of them is
 * active. At construction the temporary licence is discarded when the permanent one is newer, so
 * Active, which prefers Temporary, then yields Permanent.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Instruments;

public sealed record DeviceLicenseSet
{
    public DeviceLicenseSet(DeviceLicense permanent, DeviceLicense? temporary)
    {
        if (temporary != null)
        {
            Checker.ShouldBe(temporary.SerialNumber == permanent.SerialNumber);
        }

        Permanent = permanent;

        var isPermanentLicenseNewer = temporary != null && permanent.IsNewerThan(temporary);
        
        Temporary = isPermanentLicenseNewer ? null : temporary;
    }

    public DeviceLicense Permanent { get; }

    public DeviceLicense? Temporary { get; }

    public DeviceLicense Active => Temporary ?? Permanent;

    public string SerialNumber => Permanent.SerialNumber;

    /// <summary>
    /// Replaces only the parts the update provides; the constructor then drops a temporary licence
    /// that the new permanent one supersedes.
    /// </summary>
    public DeviceLicenseSet AfterUpdate(DeviceLicenseUpdate update)
    {
        Checker.MustBe(update.SerialNumber == SerialNumber);

        return new DeviceLicenseSet(
            update.Permanent ?? Permanent,
            update.Temporary ?? Temporary);
    }

    /// <summary>
    /// Permanent first, then Temporary when present.
    /// </summary>
    public IEnumerable<DeviceLicense> All
    {
        get
        {
            yield return Permanent;

            if (Temporary != null)
            {
                yield return Temporary;
            }
        }
    }
}
