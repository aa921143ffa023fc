/*
 * Describes one networked time tagger found at an address, with its serial number, server access
 * mode and license sets, and opens it on request. Model, edition and licensed channels all come
 * from the active license of the first license set. The constructor guarantees that set exists by
 * rejecting an empty array. OpenDevice connects by address and returns the connection wrapped with
 * the shutdown host, so each call makes a new connection.
 */
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Instruments.Decorators;
using ElriVik.TimeTagger;
using System;

namespace LorbeLix.Instruments.Flavors;
public class NetworkDeviceFlavor : INetworkDeviceFlavor
{
    private readonly IRequestShutdown _shutdownHost;

    public string Address { get; }
    public string SerialNumber { get; }
    public AccessMode ServerAccessMode { get; }
    public DeviceLicenseSet[] DeviceLicenses { get; }
    public DeviceLicense ActiveLicense => DeviceLicenses[0].Active;
    public Model Model=>ActiveLicense.Model;
    public Edition Edition => ActiveLicense.Edition;
    public int[] LicensedChannels => ActiveLicense.Channels;

    public NetworkDeviceFlavor(string address, string serialNumber, AccessMode serverAccessMode, DeviceLicenseSet[] deviceLicenses, IRequestShutdown shutdownHost)
    {
        if (deviceLicenses.Length == 0)
            throw new ArgumentException("A device must have at least one license.", nameof(deviceLicenses));
        Address = address;
        SerialNumber = serialNumber;
        ServerAccessMode = serverAccessMode;
        DeviceLicenses = deviceLicenses;
        _shutdownHost = shutdownHost;
    }

    public TimeTaggerBase OpenDevice()
    {
        var core = TT.createTimeTaggerNetwork(Address);
        return new TaggerNetworkWithDisconnectionHandlingDecorator(core, _shutdownHost);
    }

    public override string ToString()
    {
        return $"{Model} ({SerialNumber}) @ {Address}";
    }
}
