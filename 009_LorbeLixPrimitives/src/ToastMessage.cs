/*
 * Holds one notification's text, severity, optional display time in milliseconds, and an opacity
 * that raises change notifications. Informational messages without a duration get 5000 so they
 * dismiss themselves.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Primitives;

public class ToastMessage : NotifierPropertyChanged
{
   public ToastMessage(string message, NotificationSeverity severity, int? duration = null)
   {
      if (!duration.HasValue && severity == NotificationSeverity.Information) // we automatically dismiss informational messages
      {
         duration = 5000;
      }

      Message = message;
      Severity = severity;
      Duration = duration;
      // Starts fully visible; a queue may lower it afterwards.
      Opacity = 1;
   }

   public string Message { get; set; }

   public NotificationSeverity Severity { get; set; }

   public int? Duration { get; set; }

   private double _opacity;
   public double Opacity
   {
      get => _opacity;
      set => NotifyPropertyChanged(ref _opacity, value);
   }
}
