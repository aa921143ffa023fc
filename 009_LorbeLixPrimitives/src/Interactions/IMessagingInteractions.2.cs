/*
 * Contract for user-facing messaging: yes/no questions, error display with an optional exception
 * and log level, subtle transient notifications, WPF message boxes and custom dialogs driven by an
 * IDialogViewModel. The static MessagingInteractions facade and the extension methods forward to
 * an implementation of it.
 */
using System.Threading.Tasks;

namespace LorbeLix.Primitives.Interactions;

public interface IMessagingInteractions
{
   Task<bool> AskForAYesNoDecision(string message, string caption, NotificationSeverity severity);

   void ShowAnError(
      string message,
      string caption = "Error",
      System.Exception ex = null,
      Microsoft.Extensions.Logging.LogLevel logLevel = Microsoft.Extensions.Logging.LogLevel.Error);

   void ShowASubtleNotification(
      string message,
      NotificationSeverity severity = NotificationSeverity.Information,
      int? duration = null,
      bool log = true);

   bool? ShowMessageBox(
      string messageBoxText,
      string caption,
      System.Windows.MessageBoxButton button,
      System.Windows.MessageBoxImage icon,
      System.Windows.MessageBoxResult defaultResult,
      out bool canceled);

   bool? ShowCustomDialog(IDialogViewModel viewModel);
}
