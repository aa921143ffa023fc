/*
 * Describes one network time tagger by address, serial number, access mode and license, and takes
 * model, edition and licensed channels from the primary license. OpenDevice connects to the
 * address and wraps the tagger in a disconnection-handling decorator. The decorator gets the
 * shutdown host passed to the constructor, so a lost connection becomes a shutdown request.
 */
using LorbeLix.Foundation;
using LorbeLix.Instruments.Decorators;
using LorbeLix.Foundation.Interfaces;

namespace LorbeLix.Instruments.Flavors;

public class NetworkDeviceFlavor : INetworkDeviceFlavor
{
    private readonly IRequestShutdown _shutdownHost;
    public string Address { get; }
    public string SerialNumber { get; }

    public TimeTagger.AccessMode ServerAccessMode { get; }

    public DeviceLicense PrimaryLicense { get; }

    /// <summary>
    /// Optional extra licenses, settable only by initializer. Model, Edition and LicensedChannels
    /// ignore them and read PrimaryLicense alone.
    /// </summary>
    public DeviceLicense[]? Licenses { get; init; }

    public Model Model => PrimaryLicense.Model;

    public Edition Edition => PrimaryLicense.Edition;

    public int[] LicensedChannels => PrimaryLicense.Channels;

    public NetworkDeviceFlavor(string address,
                               string serialNumber,
                               TimeTagger.AccessMode serverAccessMode,
                               DeviceLicense license,
                               IRequestShutdown shutdownHost)
    {
        _shutdownHost = shutdownHost;
        Address = address;
        SerialNumber = serialNumber;
        ServerAccessMode = serverAccessMode;
        PrimaryLicense = license;
    }

    public TimeTagger.TimeTaggerBase OpenDevice()
    {
        var rawNetworkTagger = TimeTagger.TT.createTimeTaggerNetwork(Address);
        var wrappedTagger = new TaggerNetworkWithDisconnectionHandlingDecorator(rawNetworkTagger, _shutdownHost);
        return wrappedTagger;
    }

    public override string ToString() => $"{Model} ({SerialNumber}) @ {Address}";
}
