/*
 * Keeps at most five toasts in an observable collection, newest first. Older toasts are dimmed by
 * opacity, and timed toasts are removed after their duration.
 */
using System.Linq;

namespace LorbeLix.Primitives.Interactions;

public class ToastMessageQueue
{
   public System.Collections.ObjectModel.ObservableCollection<ToastMessage> Queue = new();

   private readonly System.Collections.Generic.Dictionary<ToastMessage, object> latestTimers = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);

   public void Enqueue(string message, NotificationSeverity severity) => Enqueue(new ToastMessage(message, severity));

   public void Enqueue(ToastMessage toastMessage)
   {
      // Enqueuing a toast that is already shown moves it to the front instead of duplicating it.
      if (Queue.Contains(toastMessage)) Dequeue(toastMessage);
      Queue.Insert(0, toastMessage);
      if (toastMessage.Duration is not null) AutoDequeue(toastMessage, toastMessage.Duration.Value);
      // When a sixth entry arrives, the last and oldest one is dropped. The loop then sets the
      // opacities to 1.0, 0.8, 0.6, 0.4 and 0.2 for positions 0 to 4.
      if (Queue.Count > 5) Dequeue(Queue.Last());
      for (var i = 0; i < Queue.Count; i++)
      {
         Queue[i].Opacity = 1.0 - 0.2 * i;
      }
   }

   public void Clear() => Queue.Clear();

   public void Dequeue(ToastMessage messageToRemove) => Queue.Remove(messageToRemove);

   private void AutoDequeue(ToastMessage messageToRemove, int durationInms)
   {
      // A fresh token marks the newest timer for this toast. When an earlier delay ends, its token
      // no longer matches and it does nothing, so re-enqueuing restarts the countdown.
      var timer = new object();
      latestTimers[messageToRemove] = timer;
      // FromCurrentSynchronizationContext throws when the calling thread has no synchronization
      // context, so Enqueue with a duration must run on such a thread, for example a UI thread.
      // The continuation then runs back on that context.
      System.Threading.Tasks.Task.Delay(durationInms)
         .ContinueWith(_ =>
         {
            if (!latestTimers.TryGetValue(messageToRemove, out var current) || current != timer) return;
            latestTimers.Remove(messageToRemove);
            Dequeue(messageToRemove);
         }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
   }
}
