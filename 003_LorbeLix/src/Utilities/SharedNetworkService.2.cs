/*
 * Shares one network service through a reference count. The first Acquire creates it from the
 * factory, and each lease adds one to the count. Disposing the last lease disposes and clears the
 * service, so the next Acquire creates a new one.
 */
namespace LorbeLix.Utilities;

public class SharedNetworkService(INetworkServiceFactory factory) : ISharedNetworkService
{
    private readonly Lock _lock = new();
    private INetworkService? _service;
    private int _leaseCount;

    public INetworkServiceLease Acquire()
    {
        lock (_lock)
        {
            _service ??= factory.Create();
            _leaseCount++;
            return new Lease(this, _service);
        }
    }

    private void Release()
    {
        lock (_lock)
        {
            if (--_leaseCount > 0) return;
            (_service as IDisposable)?.Dispose();
            _service = null;
        }
    }

    private sealed class Lease(SharedNetworkService owner, INetworkService service) : INetworkServiceLease
    {
        private bool _released;
        public INetworkService Service => service;

        public void Dispose()
        {
            // Each lease releases only once, so calling Dispose again does not lower the shared
            // count a second time.
            if (_released) return;
            _released = true;
            owner.Release();
        }
    }
}
