/*
 * Coordinates application shutdown. Callers register async handlers. The first RequestShutdown
 * runs them in registration order on the main-thread scheduler, then shuts the application down
 * with exit code 1.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Windows;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;

namespace LorbeLix.Utilities;

public class ShutdownHost : IRequestShutdown
{
    private readonly CompositeDisposable _cleanup = new();
    private int _shutdownRequested;
    private readonly List<Func<string, Task>> _handlers = [];

    public bool IsShutdownRequested => _shutdownRequested > 0;

    public IDisposable RegisterHandler(Func<string, Task> handler)
    {
        _handlers.Add(handler);
        // Disposing the returned object removes the same delegate instance from the list.
        return Disposable.Create(handler, h => _handlers.Remove(h));
    }

    public void RequestShutdown(string reason)
    {
        // Only the first request goes through, and the flag is never reset, so later requests,
        // with any reason, are ignored.
        if (Interlocked.CompareExchange(ref _shutdownRequested, 1, 0) != 0) return;

        // The scheduled work goes into _cleanup, so disposing the host cancels its token. The
        // cancellation check before each handler then stops the run, and Shutdown is not called.
        RxSchedulers.MainThreadScheduler.ScheduleAsync(reason, async (_, r, token) =>
            await GracefulShutdown(r, token)).DisposeWith(_cleanup);
        return;

        async Task GracefulShutdown(string shutdownReason, CancellationToken cancellationToken = default)
        {
            // The handlers are copied to an array, so a handler that unregisters itself during
            // shutdown does not break the loop. A handler's exception is passed to
            // Checker.ShouldNotBeHere, and the remaining handlers still run.
            foreach (var handler in _handlers.ToArray())
            {
                // Check if cancellation was requested
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await handler(shutdownReason);
                }
                catch (Exception e)
                {
                    Checker.ShouldNotBeHere(e);
                }
            }

            // Initiate the shutdown process
            Application.Current.Shutdown(1);
        }
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }
}
