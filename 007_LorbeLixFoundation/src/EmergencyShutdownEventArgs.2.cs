using System;

namespace LorbeLix.Foundation;

/// <summary>
/// The <see cref="EmergencyShutdownEventArgs"/> class is used by the catcher class <see cref="Catcher"/> to propagate
/// the emergency shutdown.
/// </summary>
public class EmergencyShutdownEventArgs : EventArgs
{
    private readonly string _productName = ProductInfo.Instance.ProductName;

    /// <summary>
    /// The last exception triggered the application quitting.
    /// </summary>
    public Exception? Exception { get; internal set; }

    /// <summary>
    /// Tells whether this exception was handled by the listener. Otherwise, a message box comes out.
    /// </summary>
    public bool Handled { get; set; }

    /// <inheritdoc/>
    public override string ToString() => $"{_productName}\n\n{Exception}";
}
