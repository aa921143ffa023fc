/*
 * Declares the messaging operations callers depend on: an asynchronous yes/no question, an error
 * display with an optional cause, and a transient notification.
 */
using System;
using System.Threading.Tasks;

namespace LorbeLix.Primitives;

public interface IMessagingInteractions
{
   Task<bool> AskForAYesNoDecision(string message, string caption = "Information");

   void ShowAnError(string message, string caption = "Error", Exception? ex = null);

   void ShowASubtleNotification(string message, NotificationSeverity severity = NotificationSeverity.Information,
      int? duration = null);
}
