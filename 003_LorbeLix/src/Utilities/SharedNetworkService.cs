/*
 * Shares one lazily created network service among many users through reference-counted leases,
 * with all changes made under one lock. Acquire creates the service on first use and increments
 * the count. Disposing the last lease disposes the service if it is IDisposable and clears it, so
 * the next Acquire gets a new one from the factory.
 */
using Splat;
using LorbeLix.Foundation;

namespace LorbeLix.Utilities;

public class SharedNetworkService : ISharedNetworkService
{
  private INetworkServiceFactory _factory;
  private readonly Lock _lock;
  private INetworkService? _service;
  private int _leaseCount;

  public SharedNetworkService(INetworkServiceFactory factory)
  {
    _factory = factory;
    _lock = new Lock();
  }

  public INetworkServiceLease Acquire()
  {
    using (_lock.EnterScope())
    {
      _service ??= _factory.Create();
      _leaseCount++;
      return new Lease(this, _service);
    }
  }

  private void Release()
  {
    using (_lock.EnterScope())
    {
      if (--_leaseCount > 0) return;
      (_service as IDisposable)?.Dispose();
      _service = null;
    }
  }

  private sealed class Lease : INetworkServiceLease, IDisposable
  {
    private readonly SharedNetworkService _owner;
    private readonly INetworkService _service;
    private bool _released;

    public Lease(SharedNetworkService owner, INetworkService service)
    {
      _owner = owner;
      _service = service;
    }

    public INetworkService Service => _service;

    public void Dispose()
    {
      // Guards against a second Dispose, so one lease never decrements the count twice.
      if (_released) return;
      _released = true;
      _owner.Release();
    }
  }
}
