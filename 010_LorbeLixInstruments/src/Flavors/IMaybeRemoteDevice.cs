/*
 * Describes device variants that can be opened. IDeviceFlavor gains OpenDevice and nested
 * capability interfaces for serial number and licence data; the local and network flavor
 * interfaces combine these with IRealDeviceFlavor, and separate factories build each kind.
 */
using DynamicData;
using TimeTagger = ElriVik.TimeTagger;

namespace LorbeLix.Instruments.Flavors;

public partial interface IDeviceFlavor
{
    TimeTagger.TimeTaggerBase OpenDevice();

    interface IHasSerialNumber
    {
        string SerialNumber { get; }
    }

    interface IHasLicense
    {
        DeviceLicense ActiveLicense { get; }

        DeviceLicenseSet[] DeviceLicenses { get; }

        Model Model { get; }

        Edition Edition { get; }

        int[] LicensedChannels { get; }
    }

    /// <summary>
    /// The software-simulated device.
    /// </summary>
    interface IVirtual : IDeviceFlavor;

    /// <summary>
    /// A device reached over the network.
    /// </summary>
    interface IRemote : IDeviceFlavor;

    /// <summary>
    /// One device made of several others.
    /// </summary>
    interface IComposite : IDeviceFlavor;
}

/// <summary>
/// A physical device, known by its serial number and licence.
/// </summary>
public interface IRealDeviceFlavor : IDeviceFlavor, IDeviceFlavor.IHasSerialNumber, IDeviceFlavor.IHasLicense;

/// <summary>
/// What probing a network address gives: a network flavor or a failed one.
/// </summary>
public interface INetworkDeviceFlavorResult;

public interface ILocalDeviceFlavor : IRealDeviceFlavor, IDeviceFlavor.IHasSerialNumber, IDeviceFlavor.IHasLicense
{
    Resolution Resolution { get; set; }

    ForceImpedanceMode ForceImpedance { get; set; }

    EthernetLinkInfo EthernetLink { get; set; }

    bool IsUsingSynchronizer { get; }
}

public interface ILocalDeviceFlavorFactory
{
    ILocalDeviceFlavor CreateLocalDeviceFlavor(string serialNumber);
}

public enum ForceImpedanceMode
{
    None,
    High,
    Low
}

public interface INetworkDeviceFlavor : IRealDeviceFlavor, IDeviceFlavor.IHasSerialNumber, IDeviceFlavor.IHasLicense, IDeviceFlavor.IRemote, INetworkDeviceFlavorResult
{
    string Address { get; }

    TimeTagger.AccessMode ServerAccessMode { get; }
}

public interface INetworkDeviceFlavorFactory
{
    /// <summary>
    /// Creating a network flavor is asynchronous and cancellable and yields a result wrapper. A
    /// merger flavor, by contrast, is built synchronously from network flavors that already exist.
    /// </summary>
    Task<INetworkDeviceFlavorResult> CreateNetworkDeviceFlavor(string address, CancellationToken cancellationToken);

    IDeviceFlavor CreateNetworkMergerDeviceFlavor(IReadOnlyList<INetworkDeviceFlavor> targets);
}
