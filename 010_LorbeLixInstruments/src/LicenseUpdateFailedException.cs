/*
 * Thrown by UpdateLicenses when flashing a licence fails; it carries the device state read back
 * after the failure.
 */
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Instruments;

/// <summary>
/// The license flashing risked to have to brick the device,
/// although the device might be not bricked after all.
/// </summary>
public class LicenseUpdateFailedException: FriendlyException
{
    public LicenseUpdateFailedException(
        string message,
        ILocalDeviceFlavor refreshedFlavor,
        Exception innerException)
        : base(message, innerException)
    {
        RefreshedFlavor = refreshedFlavor;
    }

    /// <summary>
    /// May be a FailedDeviceFlavor when the device could not be read.
    /// </summary>
    public ILocalDeviceFlavor RefreshedFlavor
    {
        get;
    }
}
