/*
 * Carries newly obtained permanent and/or temporary licences for one device. At least one must be
 * present, and the serial comes from the permanent licence, or from the temporary one when no
 * permanent is given.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Instruments;

public sealed record DeviceLicenseUpdate
{
    public DeviceLicenseUpdate(DeviceLicense? permanent, DeviceLicense? temporary)
    {
        Checker.MustBe(permanent != null || temporary != null);

        if (permanent != null && temporary != null)
        {
            Checker.ShouldBe(permanent.SerialNumber == temporary.SerialNumber);
        }

        Permanent = permanent;
        Temporary = temporary;
        SerialNumber = (permanent ?? temporary)!.SerialNumber;
    }

    public DeviceLicense? Permanent { get; }

    public DeviceLicense? Temporary { get; }

    public string SerialNumber { get; }

    /// <summary>
    /// Yields only the parts present, permanent first.
    /// </summary>
    public IEnumerable<DeviceLicense> All
    {
        get
        {
            if (Permanent != null)
            {
                yield return Permanent;
            }

            if (Temporary != null)
            {
                yield return Temporary;
            }
        }
    }
}
