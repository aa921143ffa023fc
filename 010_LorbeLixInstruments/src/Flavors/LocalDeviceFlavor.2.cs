/*
 * Describes a USB-attached device by serial number and primary license, and opens it on demand at
 * the chosen resolution. Model, edition and channels all come from the primary license. When an
 * Ethernet link is set, opening also enables a UDP stream interface.
 */
namespace LorbeLix.Instruments.Flavors
{
    using System.Text.Json.Serialization;
    using Microsoft.Extensions.Logging;
    using LorbeLix.Foundation;

    public class LocalDeviceFlavor(string serialNumber, DeviceLicense license)
        : NotifierPropertyChanged, ILocalDeviceFlavor
    {
        public string SerialNumber { get; } = serialNumber;

        public Resolution Resolution { get; set; } = Resolution.Standard;

        public ForceImpedanceMode ForceImpedance { get; set; } = ForceImpedanceMode.None;

        public EthernetLinkInfo? EthernetLink { get; set;} = default;

        public DeviceLicense PrimaryLicense { get; } = license;

        public required DeviceLicense[]? Licenses { get; init; }

        public Model Model => this.PrimaryLicense.Model;

        public Edition Edition => this.PrimaryLicense.Edition;

        public int[] LicensedChannels => this.PrimaryLicense.Channels;

        /// <summary>
        /// Licenses is non-null only when the factory found more than one license.
        /// </summary>
        public bool IsUsingSynchronizer => this.Licenses is not null;

        public TimeTagger.TimeTaggerBase OpenDevice()
        {
            var ttLab = TimeTagger.TT.createTimeTagger(this.SerialNumber, this.Resolution.ToTtResolution());
            if (this.EthernetLink is { } l)
            {
                // Example: an Mtu of 1500 is passed on as 1486.
                var mtu = l.Mtu - 14;
                Context.Logger.LogDebug("Enabling UDP stream interface for device {TaggerAddress} -> {PcAddress}, MTU {Mtu}", l.TaggerIpAddress, l.PcIpAddress, mtu);
                try
                {
                    ttLab.xtra_enableStreamInterfaceUDP(l.PcIpAddress, l.PcMacAddress, l.TaggerIpAddress, mtu);
                }
                catch
                {
                    // Frees the handle when enabling the stream fails, so the caller never
                    // receives a half-configured device and the handle is not left open.
                    TimeTagger.TT.freeTimeTagger(ttLab);
                    throw;
                }
            }

            return ttLab;
        }

        override public string ToString() => $"{Model} ({SerialNumber}) via USB";
    }
}
