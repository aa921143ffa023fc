/*
 * Notification item holding its text, severity, optional display time in milliseconds, and an
 * opacity that raises change notifications.
 */
namespace LorbeLix.Primitives.Interactions;

public class ToastMessage : LorbeLix.Foundation.NotifierPropertyChanged
{
   public string Message { get; set; }
   public NotificationSeverity Severity { get; set; }
   public int? Duration { get; set; }

   private double _opacity;
   public double Opacity
   {
      get => _opacity;
      set => NotifyPropertyChanged(ref _opacity, value);
   }

   public ToastMessage(string message, NotificationSeverity severity, int? duration = null)
   {
      // Information toasts without a duration get 5000 ms. Warnings and errors keep null, and
      // ToastMessageQueue never removes those automatically.
      if ((duration == null) && (severity == NotificationSeverity.Information)) duration = 5000;
      Message = message;
      Severity = severity;
      Duration = duration;
      Opacity = 1.0;
   }
}
