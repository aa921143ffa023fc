/*
 * Routes user-facing messages through ReactiveUI interactions: each method logs where needed, then
 * calls Handle on a static interaction and subscribes so the request is started without the caller
 * waiting. Views register handlers on these interactions, and Wrapper exposes the same calls
 * through IMessagingInteractions for code that takes an instance. Exceptions either go to an
 * intrusive handler or become a subtle notification. HandleErrorsAsMessages connects an error
 * stream to ShowAnError for as long as the given CompositeDisposable lives.
 */
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace LorbeLix.Primitives;

public static class MessagingInteractions
{
   private static readonly ILogger _logger = Foundation.Context.Logger;

   public static readonly Interaction<Exception, Unit> Exception = new Interaction<Exception, Unit>();

   /// <summary>
   /// Handlers for errors and decisions are run on the main thread scheduler given here.
   /// </summary>
   public static readonly Interaction<(string title, string message), Unit> Error =
      new Interaction<(string title, string message), Unit>(RxApp.MainThreadScheduler);

   public static readonly Interaction<(string message, NotificationSeverity severity, int? duration), Unit> SubtleNotification =
      new Interaction<(string message, NotificationSeverity severity, int? duration), Unit>();

   public static readonly Interaction<(string message, string title), bool?> Decision =
      new Interaction<(string message, string title), bool?>(RxApp.MainThreadScheduler);

   public class Wrapper : IMessagingInteractions
   {
      public async Task<bool> AskForAYesNoDecision(string message, string caption = "Information") =>
         await MessagingInteractions.AskForAYesNoDecision(message, caption);

      public void ShowAnError(string message, string caption = "Error", Exception? ex = null) => MessagingInteractions.ShowAnError(message, caption, ex);

      public void ShowASubtleNotification(string message, NotificationSeverity severity = NotificationSeverity.Information, int? duration = null) => MessagingInteractions.ShowASubtleNotification(message, severity, duration, true);
   }

   public static void HandleExceptionIntrusively(Exception ex)
   {
      // Logged before the interaction is raised, so the record exists whatever the handler does.
      _logger.LogCritical("{Exception}", ex);
      Exception.Handle(ex).SubscribeOn(RxApp.MainThreadScheduler).Subscribe();
   }

   public static void HandleExceptionNonIntrusive(Exception ex)
   {
      NotificationSeverity severity;

      // Friendly exceptions are logged at information level with only their type and message,
      // without the full exception.
      if (ex is Foundation.FriendlyException)
      {
         severity = NotificationSeverity.Information;
         _logger.LogInformation("{ExceptionType}: {ExceptionMessage}", ex.GetType(), ex.Message);
      }
      else
      {
         severity = NotificationSeverity.Error;
         _logger.LogError("{Exception}", ex);
      }

      // log is false because the exception was already logged above with its details; logging
      // again would duplicate the entry.
      ShowASubtleNotification(ex.Message, severity, log: false);
   }

   public static void ShowAnError(string message, string caption = "Error", Exception? ex = null)
   {
      if (ex is not null)
      {
         _logger.LogError("{ErrorMessage}; Cause: {Exception}", message, ex);
      }
      else
      {
         _logger.LogError("{ErrorMessage}", message);
      }

      Error.Handle((title: caption, message: message)).SubscribeOn(RxApp.MainThreadScheduler).Subscribe();
   }

   public static void ShowASubtleNotification(string message, NotificationSeverity severity = NotificationSeverity.Information,
      int? duration = null, bool log = true)
   {
      if (log)
      {
         // ToLogLevel turns the notification severity into the matching log level.
         _logger.Log(severity.ToLogLevel(), message);
      }

      SubtleNotification.Handle((message, severity, duration)).SubscribeOn(RxApp.MainThreadScheduler).Subscribe();
   }

   /// <summary>
   /// The handler answers with a nullable bool; only true gives true, so null (no answer) and false
   /// both give false.
   /// </summary>
   public static async Task<bool> AskForAYesNoDecision(string message, string caption = "Information") =>
      await Decision.Handle((message, caption)).ToTask() == true;

   /// <summary>
   /// Delegates to the overload below with a null logger.
   /// </summary>
   public static T HandleErrorsAsMessages<T>(this T errorSource, Func<Exception, string> titleFactory,
      Func<Exception, string> messageFactory, IMessagingInteractions messagingInteractions,
      System.Reactive.Disposables.CompositeDisposable cleanup) where T : IHandleObservableErrors =>
      errorSource.HandleErrorsAsMessages(titleFactory, messageFactory, messagingInteractions, logger: null, cleanup);

   public static T HandleErrorsAsMessages<T>(this T errorSource, Func<Exception, string> titleFactory,
      Func<Exception, string> messageFactory, IMessagingInteractions messagingInteractions, ILogger? logger,
      System.Reactive.Disposables.CompositeDisposable cleanup) where T : IHandleObservableErrors
   {
      // For each exception, the message and title factories are called with it and the result is
      // shown as an error that carries the exception as its cause.
      errorSource.ThrownExceptions.Subscribe(ex =>
      {
         messagingInteractions.ShowAnError(messageFactory(ex), titleFactory(ex), ex);
      }).DisposeWith(cleanup);

      // The source is returned so the call can be chained.
      return errorSource;
   }
}
