using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace LorbeLix.Primitives;

/// <summary>
/// Newest message sits at index 0, and the queue keeps at most five.
/// </summary>
public class ToastMessageQueue
{
   public void Enqueue(string message, NotificationSeverity severity)
   {
      Enqueue(new ToastMessage(message, severity));
   }

   public void Enqueue(ToastMessage toastMessage)
   {
      // Re-enqueuing an existing message moves it to the top and does not create a duplicate.
      if (Queue.Contains(toastMessage))
      {
         Dequeue(toastMessage);
      }

      Queue.Insert(0, toastMessage);

      if (toastMessage.Duration.HasValue)
      {
         AutoDequeue(toastMessage, toastMessage.Duration.Value);
      }

      if (Queue.Count > 5)
      {
         Dequeue(Queue.Last());
      }

      // Opacity falls by 0.2 per position: 1, 0.8, 0.6, 0.4, 0.2 across five entries.
      Queue[0].Opacity = 1;
      for (var i = 1; i < Queue.Count; i++)
      {
         Queue[i].Opacity = Queue[i - 1].Opacity - 0.2;
      }
   }

   public void Clear()
   {
      Queue.Clear();
   }

   public void Dequeue(ToastMessage messageToRemove)
   {
      Queue.Remove(messageToRemove);
   }

   private void AutoDequeue(ToastMessage messageToRemove, int durationInms)
   {
      // Needs a synchronization context on the calling thread, such as the WPF UI thread. The
      // removal then runs on that thread, where the bound collection is allowed to change.
      // Only the latest timer of a re-enqueued message removes it.
      var timer = new object();
      _latestTimers[messageToRemove] = timer;
      Task.Delay(durationInms).ContinueWith(_ =>
      {
         if (!_latestTimers.TryGetValue(messageToRemove, out var current) || current != timer) return;
         _latestTimers.Remove(messageToRemove);
         Dequeue(messageToRemove);
      }, TaskScheduler.FromCurrentSynchronizationContext());
   }

   public ObservableCollection<ToastMessage> Queue = new();

   private readonly System.Collections.Generic.Dictionary<ToastMessage, object> _latestTimers = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
}
