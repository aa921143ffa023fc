using Sentry;
using Sentry.Extensibility;
using Serilog.Events;

namespace LorbeLix.Foundation;

/// <summary>
///     Event arguments emitted during an emergency shotdown
///     the <see cref="EmergencyShutdown"/> event.
/// </summary>
public class EmergencyShutdownEventArgs : EventArgs
{
    /// <summary>
    ///     The non-null unhandled exception. Note that it may be an agggregated
    ///     exception of multiple exceptions.
    /// </summary>
    public Exception Exception { get; internal set; } = default!;

    /// <summary>
    /// If set, the shutdown will be cancelled.
    /// </summary>
    public bool Handled { get; set; }

    public override string ToString()
    {
        return $"{_productName}\n\n{Exception}";
    }

    readonly string _productName = ProductInfo.Instance.ProductName;
}
