/*
 * A disposable source that raises LogEventReported with LogEventArgs for log entries.
 */
using System;

namespace LorbeLix.Foundation;

public interface ILogListener : IDisposable
{
    event EventHandler<LogEventArgs> LogEventReported;
}
