/*
 * Opens one merged time tagger from several network servers. Their addresses are collected in list
 * order and passed together to createTimeTaggerNetwork, and the result gets the same
 * disconnection-handling decorator as a single network device.
 */
using LorbeLix.Foundation;
using ElriVik.TimeTagger;
using LorbeLix.Instruments.Decorators;
using LorbeLix.Foundation.Interfaces;

namespace LorbeLix.Instruments.Flavors;

public class NetworkMergerDeviceFlavor : IDeviceFlavor.IComposite
{
    public IReadOnlyList<INetworkDeviceFlavor> Servers { get; }
    private readonly IRequestShutdown _shutdownHost;

    public NetworkMergerDeviceFlavor(IReadOnlyList<INetworkDeviceFlavor> servers, IRequestShutdown shutdownHost)
    {
        _shutdownHost = shutdownHost;
        Servers = servers;
    }

    public TimeTaggerBase OpenDevice()
    {
        // An empty list fails early with a user-facing message, so the backend is never called
        // without addresses.
        if (Servers.Count == 0)
            throw new FriendlyException("No servers provided for the network merger device flavor.");
        var addresses = Servers.Select(s => s.Address).ToArray();

        var rawNetworkTagger = TimeTagger.TT.createTimeTaggerNetwork(addresses);
        var wrappedTagger = new TaggerNetworkWithDisconnectionHandlingDecorator(rawNetworkTagger, _shutdownHost);
        return wrappedTagger;
    }

    public override string ToString() => "Merged:  " + string.Join(", ", Servers);
}
