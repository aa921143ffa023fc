/*
 * Lets code request a shutdown with a reason and register async handlers that take the reason;
 * each registration is an IDisposable.
 */
using System;
using System.Threading.Tasks;

namespace LorbeLix.Foundation.Interfaces;

public interface IRequestShutdown
{
    bool IsShutdownRequested { get; }
    void RequestShutdown(string reason);
    IDisposable RegisterHandler(Func<string, Task> handler);
}
