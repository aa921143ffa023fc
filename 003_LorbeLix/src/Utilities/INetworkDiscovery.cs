/*
 * Disposable discovery contract exposing two DynamicData caches keyed by string, one for scanned
 * devices and one for manually known devices, which callers can watch as changesets.
 */
using DynamicData;

namespace LorbeLix.Utilities;

/// <summary>
/// Represents an active network discovery instance that maintains observable caches
/// of discovered and manually known devices.
/// </summary>
public interface INetworkDiscovery : IDisposable
{
    IObservableCache<INetworkDevice, string> DiscoveredDevices { get; }
    IObservableCache<KnownNetworkDevice, string> KnownDevices { get; }
}
