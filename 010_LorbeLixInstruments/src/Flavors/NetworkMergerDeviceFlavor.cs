/*
 * Combines several networked units into one device by connecting to all their addresses at once.
 * OpenDevice refuses an empty server list with a FriendlyException before any connection is tried,
 * then wraps the merged connection with the shutdown host.
 */
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Instruments.Decorators;
using ElriVik.TimeTagger;
using System.Collections.Generic;
using System.Linq;

namespace LorbeLix.Instruments.Flavors;

public class NetworkMergerDeviceFlavor : IDeviceFlavor.IComposite
{
    private readonly IRequestShutdown _shutdownHost;
    public IReadOnlyList<INetworkDeviceFlavor> Servers { get; }

    public NetworkMergerDeviceFlavor(IReadOnlyList<INetworkDeviceFlavor> servers, IRequestShutdown shutdownHost)
    {
        _shutdownHost = shutdownHost;
        Servers = servers;
    }

    public TimeTaggerBase OpenDevice()
    {
        if (Servers.Count == 0)
        {
            throw new FriendlyException("No servers provided for the network merger device flavor.");
        }

        var core = TT.createTimeTaggerNetwork([.. Servers.Select(s => s.Address)]);
        return new TaggerNetworkWithDisconnectionHandlingDecorator(core, _shutdownHost);
    }

    public override string ToString()
    {
        // Lists each server by its own ToString, joined with commas.
        return "Merged:  " + string.Join(", ", Servers);
    }
}
