/*
 * Provides the app's modal message boxes, custom dialogs and toast notifications. Message boxes
 * are ChromelessMessageBox windows owned by the main window, and custom dialogs are views resolved
 * through the view locator. Toasts go out to subscribers of ToastMessages through a subject.
 * Errors and exceptions are logged before they are shown, while subtle notifications are logged
 * only when the log flag is set.
 */
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;

namespace LorbeLix.Widgets
{
    public class MessagingToastsService : IMessagingInteractions, IToastProducer
    {
        public IObservable<ToastMessage> ToastMessages => _toastMessageSubject.AsObservable();
        /// <summary>
        /// A plain Subject does not replay, so toasts raised before anyone subscribes are lost to
        /// later subscribers.
        /// </summary>
        private readonly Subject<ToastMessage> _toastMessageSubject = new();
        
        private readonly ILogger _logger;
        private readonly IViewLocator _viewLocator;

        public MessagingToastsService(IViewLocator viewLocator, ILogger logger)
        {
            _viewLocator = viewLocator;
            _logger = logger;
        }

        public bool? ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, out bool canceled)
        {
            var messageBox = new ChromelessMessageBox(messageBoxText, caption, button, icon, defaultResult) { Owner = Application.Current.MainWindow };
            // ShowDialog blocks until the box closes; Canceled is read from the box afterwards.
            var messageBoxResult = messageBox.ShowDialog();
            canceled = messageBox.Canceled;
            // For an OK-only box a false result becomes true, so dismissing the box counts as
            // acknowledging it; other button sets return the result unchanged, null included.
            if (messageBoxResult == false && button == MessageBoxButton.OK)
                return true;
            return messageBoxResult;
        }

        public Task<bool> AskForAYesNoDecision(string message, string caption = "Information", NotificationSeverity severity = NotificationSeverity.Warning)
        {
            // Information shows no icon, and any other unlisted severity throws before a box
            // opens.
            var image = severity switch
            {
                NotificationSeverity.Error => MessageBoxImage.Error,
                NotificationSeverity.Information => MessageBoxImage.None,
                NotificationSeverity.Warning => MessageBoxImage.Warning,
                _ => throw new NotImplementedException($"{severity} is not supported."),
            };
            var result = this.ShowMessageBox(message, caption, MessageBoxButton.YesNo, image);
            // The decision is made synchronously before the task is returned; a null result counts
            // as No.
            return Task.FromResult(result ?? false);
        }

        public void ShowAnError(string message, string caption = "Error", Exception? ex = null, LogLevel logLevel = LogLevel.Error)
        {
            // The message is passed as a template argument, so braces inside it are not read as
            // placeholders.
            _logger.Log(logLevel, ex, "{ErrorMessage}", message);
            this.ShowMessageBox(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowASubtleNotification(string message, NotificationSeverity severity = NotificationSeverity.Information, int? duration = null, bool log = true)
        {
            if (log)
                _logger.Log(severity.ToLogLevel(), message);

            _toastMessageSubject.OnNext(new ToastMessage(message, severity, duration));
        }

        public void HandleException(Exception ex)
        {
            _logger.LogCritical(ex, "{ErrorMessage}", ex.Message);
            this.ShowMessageBox(ex.Message, "Critical error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool? ShowCustomDialog(IDialogViewModel viewModel)
        {
            // The view must exist and must be a Window; otherwise InvalidOperationException names
            // the view model type.
            var view = _viewLocator.ResolveView(viewModel);

            if (view == null)
                throw new InvalidOperationException($"No view registered for {viewModel.GetType().Name}.");

            if (view is not Window window)
                throw new InvalidOperationException($"View for {viewModel.GetType().Name} must be a Window to be shown as a dialog.");

            view.ViewModel = viewModel;
            window.Owner = Application.Current.MainWindow;

            using var viewModelCompositeDisposable = new CompositeDisposable();
            // When the view model emits a dialog result, the window is closed with that result,
            // which ShowDialog then returns. The subscription is disposed when the method returns,
            // after the dialog has closed.
            viewModel.DialogResult.Subscribe(result =>
            {
                window.DialogResult = result;
                window.Close();
            }).DisposeWith(viewModelCompositeDisposable);
            
            return window.ShowDialog();
        }
    }
}
