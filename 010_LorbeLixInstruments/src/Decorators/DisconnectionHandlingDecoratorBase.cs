/*
 * Runs each call on the wrapped object through Invoke. Invoke refuses to run anything once the
 * connection is known to be lost, and it turns a disconnection error from the call into a shutdown
 * request followed by ShuttingDownException. The lost state is sticky: after _isConnected becomes
 * false, every later Invoke requests shutdown again and throws before running the action.
 */
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using System;

namespace LorbeLix.Instruments.Decorators;
public abstract class DisconnectionHandlingDecoratorBase<TDecorated> : IWrapInvokeDecorator<TDecorated>
{
    private TDecorated _core;
    private readonly IRequestShutdown _shutdownHost;
    private const string _networkDeviceDisconnectedReason = "We lost connection to the network device";
    private bool _isConnected;

    protected DisconnectionHandlingDecoratorBase(TDecorated core, IRequestShutdown shutdownHost)
    {
        _core = core;
        _shutdownHost = shutdownHost;
        _isConnected = true;
    }

    protected IRequestShutdown ShutdownHost => _shutdownHost;

    /// <summary>
    /// Subclasses can override this to probe the link before each call. Returning false takes the
    /// same path as a lost connection.
    /// </summary>
    protected virtual bool CheckConnection() => true;

    public TDecorated Decorated => _core;

    T IWrapInvokeDecorator<TDecorated>.Invoke<T>(Func<T> action)
    {
        if (!_isConnected || !CheckConnection())
        {
            _isConnected = false;
            _shutdownHost.RequestShutdown(_networkDeviceDisconnectedReason);
            // We have to throw something otherwise the caller may try to proceed.
            throw new ShuttingDownException(_networkDeviceDisconnectedReason, null);
        }

        try
        {
            return action.Invoke();
        }
        catch (ApplicationException e) when (e.Message.Contains("Disconnected while processing the request", StringComparison.OrdinalIgnoreCase))
        {
            _isConnected = false;
            _shutdownHost.RequestShutdown(_networkDeviceDisconnectedReason);
            // We have to throw something otherwise the caller may try to proceed.
            throw new ShuttingDownException(_networkDeviceDisconnectedReason, e);
        }
    }
}
