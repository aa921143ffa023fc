/*
 * Shows a crash dialog with the error text and lets the user send a crash report and an optional
 * comment through Context.HomeCaller. When autosend is enabled, the report goes out as soon as the
 * window loads with the comment panel hidden, and the panel returns afterwards so a comment can
 * follow. A comment can go with the report, or later through SendComment, which needs the report
 * id stored by a successful SendCrashData. Network calls run on Task.Run, and the handlers disable
 * the restart button and inputs while they wait.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Widgets;
using Syncfusion.UI.Xaml.ProgressBar;

namespace LorbeLix;

public partial class EmergencyShutdownWindow
{
    /// <summary>
    /// The notice shows from this length on: 2,999 characters keep it hidden, and 3,000 show it.
    /// </summary>
    private const int _characterCountThreshold = 3_000;

    private readonly Exception _exception;

    private bool _sentAutomatically;

    private ErrorReportId _errorReportId;

    public EmergencyShutdownWindow(Window owner, EmergencyShutdownEventArgs e)
    {
        InitializeComponent();
        // Without Syncfusion the progress grid stays empty, and fixed light-on-dark colors replace
        // the theme.
        if (Keyholder.IsSyncfusionReady)
        {
            ThemeSelector.ApplyCurrentTheme(this);
            _progressGrid.Children.Add(CreateProgressBar());
        }
        else
        {
            Foreground = new SolidColorBrush(Colors.White);
            Background = new SolidColorBrush(Color.FromRgb(18, 18, 18));
        }

        Owner = owner;
        _exception = e.Exception;

        // Only an ExplanotaryException shows just its message; otherwise the whole event args text
        // is shown in the read-only error box.
        string dataContext = _exception is ExplanotaryException
                                 ? _exception.Message
                                 : e.ToString();
        DataContext = dataContext;
        if (owner is not null)
        {
            // The window handle exists only after SourceInitialized, so the modal restyle waits
            // for it.
            SourceInitialized += (_, _) => PlatformMethods.RestyleToModalDialog(new WindowInteropHelper(this).Handle);
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        Loaded += (_, _) =>
        {
            // Only an exact true triggers the automatic send.
            if (Context.HomeCaller.IsAutosendEnabled == true)
            {
                _sentAutomatically = true;
                _commentPanel.Visibility = Visibility.Collapsed;
                SendCrashData();
            }
        };

        _sendCommentButton.IsEnabled = false;
        _commentTextBox.TextChanged += (_, _) =>
        {
            _characterCountTextBlock.Visibility = _commentTextBox.Text.Length >= _characterCountThreshold
                                                      ? Visibility.Visible
                                                      : Visibility.Hidden;
            _sendCommentButton.IsEnabled = !string.IsNullOrWhiteSpace(_commentTextBox.Text);
        };
        _sendButton.Click += (_, _) => SendCrashData();
        _sendCommentButton.Click += (_, _) => SendComment();
    }

    private async void SendComment()
    {
        string comment = _commentTextBox.Text;
        // Captured before the await. A comment needs a report id from a successful send, so before
        // that the method does nothing.
        var reportId = _errorReportId;
        if (string.IsNullOrWhiteSpace(comment) || !reportId.IsSuccess)
        {
            return;
        }

        _sendCommentButton.IsEnabled = false;
        _commentTextBox.IsEnabled = false;
        _shutdownButton.IsEnabled = false;
        _statusTextBlock.Text = "Sending comment...";
        bool success = await Task.Run(() => Context.HomeCaller.SendFeedback(reportId, comment));
        if (success)
        {
            _statusTextBlock.Text = "Comment was sent.";
            _sendCommentButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            _statusTextBlock.Text = "Could not send comment.";
            _sendCommentButton.IsEnabled = true;
            _commentTextBox.IsEnabled = true;
        }

        // Restart is enabled again whether or not the comment went through.
        _shutdownButton.IsEnabled = true;
    }

    private async void SendCrashData()
    {
        // In-house builds return before any control changes, so the dialog stays as it was.
        if (Context.InHouse)
        {
            MessagingInteractions.ShowASubtleNotification("This is an in-house build. Sending crash data is disabled.");
            return;
        }

        // A non-empty status text makes the status row visible through the XAML trigger.
        _statusTextBlock.Text = "Sending...";
        _progressGrid.Visibility = Visibility.Visible;
        _sendButton.Visibility = Visibility.Hidden;
        _shutdownButton.IsEnabled = false;
        _commentTextBox.IsEnabled = false;
        // The comment is read now but sent only after the report succeeds, since it is attached to
        // the returned report id.
        string comment = _commentTextBox.Text;
        _errorReportId = await Task.Run(() => Context.HomeCaller.SendError(_exception));
        if (_errorReportId.IsSuccess)
        {
            var reportId = _errorReportId;
            // A blank comment counts as sent, so only a failed feedback call gives the partial
            // message.
            bool sentFeedback = string.IsNullOrWhiteSpace(comment)
                             || await Task.Run(() => Context.HomeCaller.SendFeedback(reportId, comment));
            _statusTextBlock.Text = sentFeedback
                                        ? "Crash data were sent."
                                        : "Crash data were sent, but the comment could not be sent.";
            // The panel comes back after an automatic send, where it was hidden, or after a failed
            // comment, so the user can submit through SendComment.
            if (_sentAutomatically || !sentFeedback)
            {
                _commentPanel.Visibility = Visibility.Visible;
                _commentTextBox.IsEnabled = true;
                _sendCommentButton.Visibility = Visibility.Visible;
                _sendCommentButton.IsEnabled = !string.IsNullOrWhiteSpace(_commentTextBox.Text);
            }
        }
        else
        {
            _statusTextBlock.Text = "Could not send crash data.";
            _sendButton.Visibility = Visibility.Visible;
            _commentTextBox.IsEnabled = true;
            // Cleared so a later send is handled as manual; after that send succeeds, the comment
            // controls reopen only if the comment fails.
            _sentAutomatically = false;
            _commentPanel.Visibility = Visibility.Visible;
        }

        _progressGrid.Visibility = Visibility.Hidden;
        _shutdownButton.IsEnabled = true;
    }

    /// <summary>
    /// Built only when Syncfusion is ready. The theme brushes are cast to SolidColorBrush, so
    /// another brush type throws InvalidCastException.
    /// </summary>
    private static SfCircularProgressBar CreateProgressBar()
    {
        return new SfCircularProgressBar
               {
                   VerticalAlignment = VerticalAlignment.Center,
                   IsIndeterminate = true,
                   ShowProgressValue = false,
                   AnimationDuration = new(0, 0, 2),
                   TrackInnerRadius = 0.0,
                   TrackOuterRadius = 0.45,
                   TrackColor = new RadialGradientBrush
                                {
                                    GradientOrigin = new(0.5, 0.5),
                                    Center = new(0.5, 0.5),
                                    GradientStops =
                                    {
                                        new(
                                            ((SolidColorBrush) ThemeHelper.PrimaryAccentForeground).Color,
                                            0.0),
                                        new(
                                            ((SolidColorBrush) ThemeHelper.SecondaryAccentForeground).Color,
                                            1.2)
                                    }
                                },
                   IndicatorInnerRadius = 0.6,
                   IndicatorOuterRadius = 0.75,
                   ProgressColor = ThemeHelper.PrimaryAccentForeground
               };
    }
}
