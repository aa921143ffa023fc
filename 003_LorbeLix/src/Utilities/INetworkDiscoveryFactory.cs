/*
 * Factory contract returning an INetworkDiscovery, which is IDisposable, so each created instance
 * should be disposed when no longer needed.
 */
namespace LorbeLix.Utilities;

public interface INetworkDiscoveryFactory
{
    INetworkDiscovery Create();
}
