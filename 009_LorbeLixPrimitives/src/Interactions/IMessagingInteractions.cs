/*
 * Contract for user-facing messages: yes/no questions answered asynchronously, error reports with
 * an optional exception and log level, brief notifications with an optional duration, standard WPF
 * message boxes, and custom dialogs driven by an IDialogViewModel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Primitives.Interactions;

public interface IMessagingInteractions
{
    Task<bool> AskForAYesNoDecision(
        string          message,
        string          caption,
        NotificationSeverity severity
    );

    void ShowAnError(
        string   message,
        string   caption  = "Error",
        Exception? ex     = null,
        LogLevel logLevel = LogLevel.Error);

    void ShowASubtleNotification(
        string message,
        NotificationSeverity severity = NotificationSeverity.Information,
        int?   duration               = null
    );

    /// <summary>
    /// Returns a nullable result and reports cancellation separately through the canceled out
    /// parameter.
    /// </summary>
    bool? ShowMessageBox(
        string           messageBoxText,
        string           caption,
        MessageBoxButton button,
        MessageBoxImage  icon,
        MessageBoxResult defaultResult,
        out bool         canceled
    );

    bool? ShowCustomDialog(IDialogViewModel viewModel);
}
