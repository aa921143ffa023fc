/*
 * Guards every call routed through Invoke against a lost network connection. Before the call it
 * checks a sticky connected flag and the overridable CheckConnection. If the call throws an
 * ApplicationException whose message reports a disconnect mid-request, it clears the flag, asks
 * the shutdown host to shut down and throws ShuttingDownException.
 */
using LorbeLix.Foundation.Interfaces;
using LorbeLix.Foundation;

namespace LorbeLix.Instruments.Decorators;

public abstract class DisconnectionHandlingDecoratorBase<TDecorated> : IWrapInvokeDecorator<TDecorated>
{
    private readonly TDecorated _decorated;
    private readonly IRequestShutdown _shutdownHost;
    private const string _networkDeviceDisconnectedReason = "We lost connection to the network device";
    /// <summary>
    /// Starts true and is only ever cleared. Once it is false, every later Invoke fails at once
    /// without calling CheckConnection or the action.
    /// </summary>
    private bool _isConnected;

    protected DisconnectionHandlingDecoratorBase(TDecorated core, IRequestShutdown shutdownHost)
    {
        _decorated = core;
        _shutdownHost = shutdownHost;
        _isConnected = true;
    }

    protected IRequestShutdown ShutdownHost => _shutdownHost;

    /// <summary>
    /// The base always reports connected; derived classes can override it to add a check before
    /// each call.
    /// </summary>
    protected virtual bool CheckConnection() => true;

    public TDecorated Decorated => _decorated;

    T IWrapInvokeDecorator<TDecorated>.Invoke<T>(Func<T> action)
    {
        if (!_isConnected || !CheckConnection())
        {
            _isConnected = false;
            _shutdownHost.RequestShutdown(_networkDeviceDisconnectedReason);
            throw new ShuttingDownException(_networkDeviceDisconnectedReason);
        }

        try
        {
            return action();
        }
        catch (ApplicationException e) when (e.Message.Contains("Disconnected while processing the request", StringComparison.OrdinalIgnoreCase))
        {
            // Lost connection in the middle of a method invocation => Shutdown
            _isConnected = false;
            _shutdownHost.RequestShutdown(_networkDeviceDisconnectedReason);
            throw new ShuttingDownException(_networkDeviceDisconnectedReason, e);
        }
    }
}
