/*
 * Keeps the machine awake and blocks session shutdown while a measurement runs, tying both to the
 * main window's handle. Setting IsAwake first captures that handle once, then calls Activate or
 * Deactivate. These call platform methods and attach or detach a SessionEnding handler that
 * cancels the session end. Closing the main window clears the flag and zeroes the handle. After
 * that, only a false-to-false set is expected.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Primitives.Interfaces;
using static LorbeLix.Foundation.Context;

namespace LorbeLix.Utilities;

public class AwakeControl : IAwakeControl
{
    public bool IsAwake
    {
        get => _isAwake;
        set
        {
            Initialize();
            // Once the window has closed, the handle is zero, so the flag is expected to stay
            // false and nothing is applied.
            if (_mainWindowHandle == IntPtr.Zero)
            {
                Checker.ShouldBe(!_isAwake && !value);
                return;
            }
            // Setting the same value twice counts as a caller error. Returning here also avoids
            // attaching the SessionEnding handler twice.
            if (_isAwake == value)
            {
                Checker.ShouldNotBeHere();
                return;
            }
            _isAwake = value;
            if (_isAwake)
            {
                Activate();
            }
            else
            {
                Deactivate();
            }
        }
    }

    private void Initialize()
    {
        if (_isInitialized) return;
        _isInitialized = true;
        var mainWindow = Application.Current.MainWindow.NotNull();
        _mainWindowHandle = new WindowInteropHelper(mainWindow).Handle;
        Checker.MustBe(_mainWindowHandle != IntPtr.Zero);
        // Closing while awake runs the false path first, so the shutdown block is removed while
        // the handle is still valid, and only then is the handle zeroed.
        mainWindow.Closed += (_, _) =>
        {
            if (!IsAwake) return;
            IsAwake = false;
            _mainWindowHandle = IntPtr.Zero;
        };
    }

    private void Activate()
    {
        Initialize();
        _logger.LogTrace("AwakeControl.Activate");
        PlatformMethods.SetThreadAwakeState(true);
        PlatformMethods.SetShutdownBlockReason(_mainWindowHandle, "A measurement is running.");
        System.Windows.Application.Current.SessionEnding += Application_SessionEnding;
    }

    private void Deactivate()
    {
        Initialize();
        _logger.LogTrace("AwakeControl.Deactivate");
        PlatformMethods.SetThreadAwakeState(false);
        PlatformMethods.RemoveShutdownBlockReason(_mainWindowHandle);
        System.Windows.Application.Current.SessionEnding -= Application_SessionEnding;
    }

    private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        // While subscribed, every session end is cancelled, so logoff or shutdown cannot go ahead
        // during a measurement.
        e.Cancel = true;
    }
    
    private static readonly ILogger<Context> _logger = Logger;
    private IntPtr _mainWindowHandle;
    private bool _isAwake = false;
    private bool _isInitialized = false;
}
