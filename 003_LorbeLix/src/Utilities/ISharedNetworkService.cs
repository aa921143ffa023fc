/*
 * Hands out leases on one shared network service, so several controls can use it and release it
 * independently.
 */
namespace LorbeLix.Utilities;

public interface ISharedNetworkService
{
    /// <summary>
    /// Acquires a lease on the shared network service. Dispose the returned lease when the
    /// calling control is removed to allow the network service to shut down.
    /// </summary>
    INetworkServiceLease Acquire();
}
