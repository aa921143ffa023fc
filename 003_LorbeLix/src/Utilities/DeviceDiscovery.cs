/*
 * Defines how a device entered the connections list and the network discovery contract. The
 * factory creates an INetworkDiscovery that exposes live, string-keyed caches of discovered and
 * known devices, and it must be disposed when no longer used.
 */
using DynamicData;
using Splat;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities;
using System;
using System.Collections.Frozen;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LorbeLix.Utilities;

/// <summary>
/// How a device was added to the connections list.
/// </summary>
public enum DeviceDiscoverySource { Manual, Discovered }

public interface INetworkDiscoveryFactory
{
	INetworkDiscovery Create();
}

public interface INetworkDiscovery : IDisposable
{
	IObservableCache<INetworkDevice, string> DiscoveredDevices { get; }
	IObservableCache<KnownNetworkDevice, string> KnownDevices { get; }
}
