/*
 * Describes a local device whose probe failed, keeping its serial number and error message. It
 * reports model Failed, no edition, licenses or channels, and no synchronizer.
 */
using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments.Flavors;

public class FailedDeviceFlavor(string serialNumber, string errorMessage) : ILocalDeviceFlavor
{
    public string SerialNumber { get; } = serialNumber;
    public string ErrorMessage { get; } = errorMessage;

    /// <summary>
    /// Opening always throws a FriendlyException carrying the stored error message.
    /// </summary>
    public TimeTaggerBase OpenDevice() => throw new FriendlyException(ErrorMessage);

    public DeviceLicense? ActiveLicense => null;
    public DeviceLicenseSet[] DeviceLicenses { get; } = [];
    public Model Model => Model.Failed;
    public Edition Edition => Edition.None;
    public int[] LicensedChannels { get; } = [];
    public Resolution Resolution { get; set; }
    public ForceImpedanceMode ForceImpedance { get; set; }
    public EthernetLinkInfo? EthernetLink { get; set; }
    public bool IsUsingSynchronizer => false;
}
