using DynamicData;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Utilities;

public interface INetworkServiceFactory
{
	INetworkService Create();
}

public interface INetworkService
{
	/// <summary>
	/// Keyed by string, so each interface appears once and updates replace the entry.
	/// </summary>
	IObservableCache<NetworkInterfaceInfo, string> NetworkInterfaces { get; }

	/// <summary>
	/// Sets the IPv4 MTU on the interface with the specified connection name.
	/// </summary>
	Task SetInterfaceMtuAsync(string connectionName, int mtu, CancellationToken cancellationToken = default);

	/// <summary>
	/// Completes with a string for the given address text.
	/// </summary>
	Task<string> ResolveHostNameAsync(string ipAddress);
}
