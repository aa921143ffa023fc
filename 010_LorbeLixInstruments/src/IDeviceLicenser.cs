/*
 * Licence updating runs in three steps: fetch updates for the current licence sets, narrow a
 * previous update list against the licences now held, then apply new licences for a serial number
 * and receive the refreshed local flavor.
 */
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Instruments;

public interface IDeviceLicenser
{
    Task<IReadOnlyList<DeviceLicenseUpdate>> ObtainUpdates(IReadOnlyList<DeviceLicenseSet> currentLicenses);

    IReadOnlyList<DeviceLicenseUpdate> FilterRemainingUpdates(IReadOnlyList<DeviceLicenseUpdate> previousUpdates, IReadOnlyList<DeviceLicenseSet> currentLicenses);

    Task<ILocalDeviceFlavor> UpdateLicenses(string serialNumber, IReadOnlyList<DeviceLicense> newLicenses);
}
