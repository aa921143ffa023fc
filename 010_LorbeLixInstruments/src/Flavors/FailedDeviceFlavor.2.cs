/*
 * Represents a local device whose probe failed, keeping its serial number and error text.
 * OpenDevice raises that text as a FriendlyException, and the model reads as Failed with no
 * licenses or channels.
 */
namespace LorbeLix.Instruments.Flavors
{
    using System;
    using LorbeLix.Foundation;

    public class FailedDeviceFlavor(string serialNumber, string errorMessage) : ILocalDeviceFlavor
    {
        public string SerialNumber { get; } = serialNumber;

        public string ErrorMessage { get; } = errorMessage;

        public TimeTagger.TimeTaggerBase OpenDevice() => throw new FriendlyException(this.ErrorMessage);

        public DeviceLicense? PrimaryLicense => default;

        public DeviceLicense[]? Licenses => default;

        public Model Model => Model.Failed;

        public Edition Edition => Edition.None;

        public int[] LicensedChannels => Array.Empty<int>();

        /// <summary>
        /// The settings stay writable so they can be set on this flavor as on a working one.
        /// </summary>
        public Resolution Resolution { get; set; } = Resolution.Standard;

        public ForceImpedanceMode ForceImpedance { get; set; } = ForceImpedanceMode.None;

        public EthernetLinkInfo? EthernetLink { get; set; } = default;

        /// <summary>
        /// Always false because this flavor holds no licenses.
        /// </summary>
        public bool IsUsingSynchronizer => false;
    }
}
