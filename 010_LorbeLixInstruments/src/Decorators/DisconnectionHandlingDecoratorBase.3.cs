/*
 * Runs device calls through a guard that converts a lost network connection into a shutdown
 * request followed by a ShuttingDownException. Both Invoke overloads share one path, and a failed
 * CheckConnection or a matching ApplicationException marks the decorator disconnected.
 */
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using System;

namespace LorbeLix.Instruments.Decorators;

public abstract class DisconnectionHandlingDecoratorBase
{
    #region Fields

    private IRequestShutdown _shutdownHost;
    private const string _networkDeviceDisconnectedReason = "We lost connection to the network device";
    /// <summary>
    /// Starts true and is only ever set to false, so after the first detected disconnection every
    /// later Invoke throws without running its action.
    /// </summary>
    private bool _isConnected;

    #endregion Fields

    #region Constructors

    protected DisconnectionHandlingDecoratorBase(IRequestShutdown shutdownHost)
    {
        _shutdownHost = shutdownHost;
        _isConnected = true;
    }

    #endregion Constructors

    #region Properties

    protected IRequestShutdown ShutdownHost => _shutdownHost;

    #endregion Properties

    #region Methods

    /// <summary>
    /// The base version always reports connected; derived classes can override it to probe the
    /// device before each call.
    /// </summary>
    protected virtual bool CheckConnection()
    {
        return true;
    }

    protected void Invoke(Action action)
    {
        // Wraps the void action in a Func returning a dummy 0 so both overloads share the same
        // disconnection handling.
        this.Invoke<int>(() =>
        {
            action.Invoke();
            return 0;
        });
    }

    protected T Invoke<T>(Func<T> action)
    {
        if (!_isConnected || !CheckConnection())
        {
            _isConnected = false;

            // Runs again on every rejected call, not only the first.
            _shutdownHost.RequestShutdown(_networkDeviceDisconnectedReason);
            throw new ShuttingDownException(_networkDeviceDisconnectedReason, null);
        }

        // Only an ApplicationException whose message contains the disconnection text is
        // translated; any other exception propagates unchanged and leaves the connected flag as it
        // was.
        try
        {
            return action.Invoke();
        }
        catch (ApplicationException apEx) when (apEx.Message.Contains("Disconnected while processing the request", StringComparison.OrdinalIgnoreCase))
        {
            _isConnected = false;

            _shutdownHost.RequestShutdown(_networkDeviceDisconnectedReason);
            throw new ShuttingDownException(_networkDeviceDisconnectedReason, apEx);
        }
    }

    #endregion Methods
}
