/*
 * Factory contract whose Create call returns an INetworkService instance.
 */
namespace LorbeLix.Utilities;

public interface INetworkServiceFactory
{
    INetworkService Create();
}
