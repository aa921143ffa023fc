/*
 * A disposable source of memory-state updates, with explicit Start and Flush calls.
 */
using System;

namespace LorbeLix.Foundation.MemoryMonitoring;

public interface IMemoryMonitorService : IDisposable
{
    public IObservable<SystemMemoryState> MemoryState { get; }
    public void Start();
    public void Flush();
}
