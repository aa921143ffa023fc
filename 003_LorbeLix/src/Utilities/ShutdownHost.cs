/*
 * Coordinates application exit. Components register async handlers, and the first RequestShutdown
 * call schedules them on the main-thread scheduler. The handlers run one at a time in registration
 * order, and then the WPF application is shut down with exit code 1. Later requests are ignored.
 */
using System;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorbeLix.Utilities;

public class ShutdownHost : IRequestShutdown, IDisposable
{
  private readonly CompositeDisposable _cleanup = new();
  private readonly List<Func<string, Task>> _handlers = [];
  private int _shutdownRequested;

  public bool IsShutdownRequested => _shutdownRequested > 0;

  public IDisposable RegisterHandler(Func<string, Task> handler)
  {
    _handlers.Add(handler);
    return Disposable.Create(handler, h => { _handlers.Remove(h); });
  }

  public void RequestShutdown(string reason)
  {
    // This atomic flip from 0 to 1 means repeated or concurrent requests run the handlers only
    // once.
    if (Interlocked.CompareExchange(ref _shutdownRequested, 1, 0) != 0)
    {
      return;
    }

    RxSchedulers.MainThreadScheduler.ScheduleAsync(reason, async (_, r, token) =>
    {
      await GracefulShutdown(r, token);
    }).DisposeWith(_cleanup);
  }

  private async Task GracefulShutdown(string shutdownReason, CancellationToken cancellationToken = default)
  {
    foreach (var handler in _handlers.ToArray())
    {
      // Disposing the host disposes the scheduled work and cancels this token, so the check, made
      // before each handler, stops the remaining handlers.
      cancellationToken.ThrowIfCancellationRequested();
      try
      {
        await handler(shutdownReason);
      }
      catch (Exception e)
      {
        // A failing handler is passed to the checker and does not stop the handlers after it.
        Checker.ShouldNotBeHere(e);
      }
    }
    System.Windows.Application.Current.Shutdown(1);
  }

  public void Dispose()
  {
    _cleanup.Dispose();
  }
}
