/*
 * Wraps the shared INetworkService behind Service, so each holder reaches it only through its own
 * disposable lease.
 */
using System;

namespace LorbeLix.Utilities;

/// <summary>
/// A disposable handle to the shared <see cref="INetworkService"/>. Dispose when the
/// calling control is removed from the visual tree to release the network services.
/// </summary>
public interface INetworkServiceLease : IDisposable
{
    INetworkService Service { get; }
}
