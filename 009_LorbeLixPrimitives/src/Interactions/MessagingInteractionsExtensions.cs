/*
 * Extension overloads that fill in defaults for IMessagingInteractions.ShowMessageBox, and a
 * helper that routes a ReactiveUI object's thrown exceptions into error dialogs. Each
 * ShowMessageBox overload ends in the six-argument interface method. Where no caption is given it
 * uses the product name, and it always discards the canceled flag.
 */
using System;
using System.Reactive.Disposables.Fluent;

namespace LorbeLix.Primitives.Interactions;

public static class MessagingInteractionsExtensions
{
   /// <summary>
   /// Shows an OK box with no icon, using the product name as the caption and no default result.
   /// </summary>
   public static bool? ShowMessageBox(this IMessagingInteractions self, string messageBoxText)
      => self.ShowMessageBox(messageBoxText, LorbeLix.Foundation.ProductInfo.Instance.ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None,System.Windows.MessageBoxResult.None, out _);

   public static bool? ShowMessageBox(
      this IMessagingInteractions self,
      string messageBoxText,
      System.Windows.MessageBoxButton button,
      System.Windows.MessageBoxImage icon)
      => self.ShowMessageBox(messageBoxText, LorbeLix.Foundation.ProductInfo.Instance.ProductName, button,  icon, System.Windows.MessageBoxResult.None, out _);

   public static bool? ShowMessageBox(this IMessagingInteractions self, string messageBoxText, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon)
      => self.ShowMessageBox(messageBoxText, caption, button, icon, System.Windows.MessageBoxResult.None, out _);

   public static bool? ShowMessageBox(this IMessagingInteractions self, string messageBoxText, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon, System.Windows.MessageBoxResult defaultResult)
      => self.ShowMessageBox(messageBoxText, caption, button, icon, defaultResult, out _);

   /// <summary>
   /// Shorter form that passes null for the logger and otherwise behaves the same.
   /// </summary>
   public static T HandleErrorsAsMessages<T>(
      this T errorSource,
      System.Func<System.Exception, string> titleFactory,
      System.Func<System.Exception, string> messageFactory,
      IMessagingInteractions messagingInteractions, System.Reactive.Disposables.CompositeDisposable cleanup) where T : ReactiveUI.IHandleObservableErrors
      => errorSource.HandleErrorsAsMessages(titleFactory, messageFactory,
         messagingInteractions, null, cleanup);

   public static T HandleErrorsAsMessages<T>(
      this T errorSource,
      System.Func<System.Exception, string> titleFactory,
      System.Func<System.Exception, string> messageFactory,
      IMessagingInteractions messagingInteractions,
      Microsoft.Extensions.Logging.ILogger logger,
      System.Reactive.Disposables.CompositeDisposable cleanup) where T : ReactiveUI.IHandleObservableErrors
   {
      // Each exception emitted by ThrownExceptions becomes one ShowAnError call, with the message
      // and title built from that exception and the exception itself attached; the log level stays
      // at its Error default. The subscription is added to cleanup, so disposing that
      // CompositeDisposable stops the forwarding.
      errorSource.ThrownExceptions.Subscribe(ex =>
            messagingInteractions.ShowAnError(
               messageFactory(ex),
               titleFactory(ex),
               ex))
         .DisposeWith(cleanup);
      // Returns the same instance so the call can be chained during setup.
      return errorSource;
   }
}
