/*
 * Static facade that forwards messaging calls to the IMessagingInteractions implementation
 * returned by Splat's locator. It throws InvalidOperationException when none is registered.
 * HandleExceptionNonIntrusive logs the exception itself, at a level chosen by the exception's
 * type. It then shows the exception as a subtle notification with logging turned off, so the
 * exception is not logged a second time.
 */
using Microsoft.Extensions.Logging;
using Splat;

namespace LorbeLix.Primitives.Interactions;

public static class MessagingInteractions
{
   private static readonly Microsoft.Extensions.Logging.ILogger _logger = LorbeLix.Foundation.Context.Logger;
   /// <summary>
   /// The service is looked up again on each access rather than cached, so it only has to be
   /// registered before the first call that uses it.
   /// </summary>
   private static IMessagingInteractions Service => Splat.Locator.Current.GetService<IMessagingInteractions>()
      ?? throw new System.InvalidOperationException("IMessagingInteractions is not registered.");

   public static void HandleExceptionNonIntrusive(System.Exception ex)
   {
      NotificationSeverity severity;
      // A FriendlyException is treated as informational: it is logged at Information level without
      // the exception object and shown with Information severity. Any other exception is logged as
      // an error together with its exception object.
      if (ex is LorbeLix.Foundation.FriendlyException)
      {
         severity = NotificationSeverity.Information;
         _logger.LogInformation("{ExceptionType}: {ExceptionMessage}", ex.GetType(), ex.Message);
      }
      else
      {
         severity = NotificationSeverity.Error;
         _logger.LogError(ex, "{ErrorMessage}", ex.Message);
      }

      Service.ShowASubtleNotification(ex.Message, severity, log: false);
   }

   public static void ShowASubtleNotification(
      string message,
      NotificationSeverity severity = NotificationSeverity.Information,
      int? duration = null,
      bool log = true) =>
      Service.ShowASubtleNotification(message, severity, duration, log);

   /// <summary>
   /// This call resolves to the extension overload, which uses the product name as the caption and
   /// MessageBoxResult.None as the default, and discards the canceled flag.
   /// </summary>
   public static bool? ShowMessageBox(
      string messageBoxText,
      System.Windows.MessageBoxButton button,
      System.Windows.MessageBoxImage icon) =>
      Service.ShowMessageBox(messageBoxText, button, icon);

   /// <summary>
   /// This call resolves to the extension overload, which supplies MessageBoxResult.None and
   /// discards the canceled flag.
   /// </summary>
   public static bool? ShowMessageBox(
      string messageBoxText,
      string caption,
      System.Windows.MessageBoxButton button,
      System.Windows.MessageBoxImage icon) =>
      Service.ShowMessageBox(messageBoxText, caption, button, icon);

   public static bool? ShowMessageBox(
      string messageBoxText,
      string caption,
      System.Windows.MessageBoxButton button,
      System.Windows.MessageBoxImage icon,
      System.Windows.MessageBoxResult defaultResult,
      out bool canceled) =>
      Service.ShowMessageBox(messageBoxText, caption, button, icon, defaultResult, out canceled);
}
