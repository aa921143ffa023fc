/*
 * Network service contract combining a live cache of interface information with two asynchronous
 * operations, host name lookup and MTU change. Interface data reaches callers as changesets, while
 * the operations return tasks to await.
 */
using System.Threading;
using System.Threading.Tasks;

using DynamicData;

namespace LorbeLix.Utilities;

/// <summary>
/// General-purpose network service that provides observable network interface
/// information, hostname resolution, and interface configuration.
/// </summary>
public interface INetworkService
{
    /// <summary>
    /// Keyed by string, so subscribers get add, update and remove changesets as interfaces change.
    /// </summary>
    IObservableCache<NetworkInterfaceInfo, string> NetworkInterfaces { get; }

    /// <summary>
    /// Takes the IP address as a string and returns the resolved host name asynchronously, since
    /// lookups can wait on the network.
    /// </summary>
    Task<string> ResolveHostNameAsync(string ipAddress);

    /// <summary>
    /// Sets the current MTU value for the specified network interface.
    /// </summary>
    /// <param name="connectionName">The network connection name to update.</param>
    /// <param name="mtu">The target MTU value, which must be greater than zero.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    Task SetInterfaceMtuAsync(
        string connectionName, int mtu, CancellationToken cancellationToken = default);
}
