/*
 * Periodically writes process memory info to the debug log on a background task. Start launches
 * the loop once; it logs immediately, then every five minutes, and Dispose cancels the shared
 * token so the pending delay throws and a final entry is logged through Flush.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;

namespace LorbeLix.Utilities;

#nullable enable
public sealed class MemoryLoggingService : IDisposable
{
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts;

    private readonly ILogger _logger;
    private Task? _worker;

    public MemoryLoggingService(ILogger logger)
    {
        _interval = TimeSpan.FromMinutes(5);
        _cts = new CancellationTokenSource();
        _logger = logger;
    }

    public void Start()
    {
        // A second Start call is ignored while a worker exists.
        if (_worker is not null)
        {
            return;
        }
        _worker = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                LogMemory();
                // Cancellation during the delay surfaces as OperationCanceledException, caught
                // below.
                await Task.Delay(_interval, _cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            Flush();
        }
    }

    private void LogMemory()
    {
        try
        {
            _logger.LogDebug("Memory info: [{MemoryInfo}]", ProcessInfoProvider.GetMemoryInfo().ToString());
        }
        catch (Exception ex)
        {
            Checker.ShouldNotBeHere(ex);
        }
    }
    public void Flush() => LogMemory();

    public void Dispose()
    {
        // Does nothing unless Start has run and no cancellation has been requested yet.
        if (_worker is null || _cts.IsCancellationRequested)
        {
            return;
        }
        _cts.Cancel();
        _worker = null;
    }
}
