using DynamicData;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Utilities;

/// <summary>
/// Acquired from <see cref="ISharedNetworkService.Acquire"/>. Keeps the
/// underlying service alive until disposed.
/// </summary>
public interface INetworkServiceLease : IDisposable
{
	/// <summary>
	/// Usable only while the lease is not yet disposed.
	/// </summary>
	INetworkService Service { get; }
}

public interface ISharedNetworkService
{
	/// <summary>
	/// Each call returns its own lease, and each lease must be disposed to release the shared
	/// service.
	/// </summary>
	INetworkServiceLease Acquire();
}
