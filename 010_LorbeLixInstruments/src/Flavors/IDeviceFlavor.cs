/*
 * Defines device flavor contracts. Any flavor can open a TimeTaggerBase device. Local flavors add
 * resolution, impedance forcing and Ethernet link settings. Network flavors add an address and a
 * server access mode, and a factory builds them asynchronously from an address.
 */
using ElriVik.TimeTagger;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorbeLix.Instruments.Flavors;
public partial interface IDeviceFlavor
{
    public interface IHasSerialNumber
    {
        string SerialNumber { get; }
    }

    public interface IHasLicense
    {
        DeviceLicense PrimaryLicense { get; }
        DeviceLicense[] Licenses { get; }
        Model Model { get; }
        Edition Edition { get; }
        int[] LicensedChannels { get; }
    }

    /// <summary>
    /// Each flavor opens its own device, and callers receive it as the common TimeTaggerBase type.
    /// </summary>
    TimeTaggerBase OpenDevice();
}
public interface ILocalDeviceFlavor : IRealDeviceFlavor
{
    Resolution Resolution { get; set; }
    ForceImpedanceMode ForceImpedance { get; set; }
    EthernetLinkInfo EthernetLink { get; set; }
    bool IsUsingSynchronizer { get; }
}
public interface INetworkDeviceFlavorFactory
{
    Task<INetworkDeviceFlavorResult> CreateNetworkDeviceFlavor(string address, CancellationToken cancellationToken);
    IDeviceFlavor CreateNetworkMergerDeviceFlavor(IReadOnlyList<INetworkDeviceFlavor> targets);
}
public interface INetworkDeviceFlavor : IRealDeviceFlavor, IDeviceFlavor.IRemote
{
    string Address { get; }
    TimeTagger.AccessMode ServerAccessMode { get; }
}
