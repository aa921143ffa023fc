/*
 * Every call goes through one of the two Invoke helpers, and off the dispatcher thread the caller
 * blocks on Dispatcher.Invoke until the inner call returns. The dispatcher is taken from
 * Application.Current when the wrapper is built, so an application must exist at that point.
 * Results, including the Task from AskForAYesNoDecision, come back to the calling thread as
 * returned.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;

namespace LorbeLix.Widgets;

/// <summary>
/// Forwards messaging interactions to the application's dispatcher thread, invoking them
/// directly when already called from that thread.
/// </summary>
public class DispatcherMessagingInteractions : IMessagingInteractions
{
    private readonly IMessagingInteractions _inner;
    private readonly Dispatcher _dispatcher;

    public DispatcherMessagingInteractions(IMessagingInteractions inner)
    {
        _inner = inner;
        _dispatcher = Application.Current.Dispatcher;
    }

    /// <summary>
    /// Only the call that creates the task runs on the dispatcher; awaiting it happens on the
    /// caller's side.
    /// </summary>
    public Task<bool> AskForAYesNoDecision(string message, string caption, NotificationSeverity severity)
        => Invoke(() => _inner.AskForAYesNoDecision(message, caption, severity));

    public void ShowAnError(string message, string caption, Exception? ex = null, LogLevel logLevel = LogLevel.Error)
        => Invoke(() => _inner.ShowAnError(message, caption, ex, logLevel));

    public void ShowASubtleNotification(string message, NotificationSeverity severity, int? duration, bool log)
        => Invoke(() => _inner.ShowASubtleNotification(message, severity, duration, log));

    public bool? ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button,
        MessageBoxImage icon, MessageBoxResult defaultResult, out bool canceled)
    {
        // Out parameters cannot be assigned inside a lambda, so the result and the canceled flag
        // travel back as a tuple and are copied out afterwards.
        var (result, wasCanceled) = Invoke(() =>
        {
            var result = _inner.ShowMessageBox(messageBoxText, caption, button, icon, defaultResult, out bool canceled);
            return (result, canceled);
        });
        canceled = wasCanceled;
        return result;
    }

    public bool? ShowCustomDialog(IDialogViewModel viewModel)
        => Invoke(() => _inner.ShowCustomDialog(viewModel));

    private T Invoke<T>(Func<T> func) => _dispatcher.CheckAccess() ? func() : _dispatcher.Invoke(func);

    private void Invoke(Action action)
    {
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Invoke(action);
    }
}
