/*
 * Describes a local device by its serial number and license sets. It opens the device at the
 * chosen resolution and enables the UDP stream interface when an Ethernet link is set. Model,
 * edition and channels all come from the first license set's active license.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments.Flavors;

public class LocalDeviceFlavor : NotifierPropertyChanged, ILocalDeviceFlavor
{
    public string SerialNumber { get; }
    public Resolution Resolution { get; set; }
    public ForceImpedanceMode ForceImpedance { get; set; }
    public EthernetLinkInfo? EthernetLink { get; set; }
    public DeviceLicenseSet[] DeviceLicenses { get; }

    /// <summary>
    /// This returns the device's active license for convenience. In an absence of synchronizers, there
    /// is no difference between active and master, so use the active license.
    /// In cases where it matters, use the <see cref="DeviceLicenses"/> property and pattern
    /// matching to do the right thing.
    /// </summary>
    public DeviceLicense ActiveLicense => DeviceLicenses[0].Active;

    public Model Model => ActiveLicense.Model;
    public Edition Edition => ActiveLicense.Edition;
    public int[] LicensedChannels => ActiveLicense.Channels;
    /// <summary>
    /// More than one license set is taken to mean a synchronizer setup.
    /// </summary>
    public bool IsUsingSynchronizer => DeviceLicenses.Length > 1;

    public LocalDeviceFlavor(string serialNumber, DeviceLicenseSet[] deviceLicenses)
    {
        // At least one set is required, because ActiveLicense and every property derived from it
        // index the first set.
        if (deviceLicenses.Length == 0)
        {
            throw new ArgumentException("A device must have at least one license.", nameof(deviceLicenses));
        }
        SerialNumber = serialNumber;
        DeviceLicenses = deviceLicenses;
    }

    public TimeTaggerBase OpenDevice()
    {
        var tagger = TT.createTimeTagger(SerialNumber, Resolution.ToTtResolution());
        if (EthernetLink is { } link)
        {
            // The value passed on is 14 less than the link MTU; for example, an MTU of 1500 gives
            // 1486.
            var dataPacketMtu = link.Mtu - 14;
            Context.Logger.LogDebug(
                "Enabling UDP stream interface for device {TaggerAddress} -> {PcAddress}, MTU {Mtu}", link.TaggerIpAddress,
                link.PcIpAddress, dataPacketMtu);

            try
            {
                tagger.xtra_enableStreamInterfaceUDP(link.PcIpAddress, link.PcMacAddress, link.TaggerIpAddress, dataPacketMtu);
            }
            catch
            {
                tagger.Dispose();
                throw;
            }
        }
        return tagger;
    }

    /// <summary>
    /// The text always says via USB, even when an Ethernet link is configured.
    /// </summary>
    public override string ToString() => $"{Model} ({SerialNumber}) via USB";
}
