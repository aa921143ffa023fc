/*
 * Shows the fatal-error window, with the error text and controls for sending crash data. The
 * window only uses Syncfusion theming and the Syncfusion progress ring when Keyholder reports that
 * the library is licensed; otherwise it falls back to plain colors. If autosend is enabled,
 * sending starts once the window has loaded. The Send button runs the same routine, which reports
 * success or failure and lets the user retry.
 */
using LorbeLix.Foundation;
using LorbeLix.Widgets;
using Syncfusion.UI.Xaml.ProgressBar;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace LorbeLix;

public partial class EmergencyShutdownWindow : Window
{
    private readonly Exception _exception;

    public EmergencyShutdownWindow(Window? owner, EmergencyShutdownEventArgs e)
    {
        InitializeComponent();
        // Keyholder sets this flag only after Syncfusion registration, so a failure that happens
        // before then still gets a window without themed Syncfusion parts.
        if (Keyholder.IsSyncfusionReady)
        {
            ThemeSelector.ApplyCurrentTheme(this);

            _progressGrid.Children.Add(CreateProgressBar());
        }
        else
        {
            // Fallback is white text on a near-black background.
            Foreground = new SolidColorBrush(Colors.White);
            Background = new SolidColorBrush(Color.FromRgb(0x12, 0x12, 0x12));
        }

        Owner = owner;
        _exception = e.Exception;

        // ExplanotaryException messages, such as the one thrown by Keyholder, are meant for users
        // and are shown alone; other errors show the whole event-args text.
        DataContext = _exception is ExplanotaryException
            ? _exception.Message
            : e.ToString();

        if (owner != null)
        {
            // The native handle exists only from SourceInitialized on, so the modal restyling is
            // deferred until then.
            SourceInitialized += (_, _) => PlatformMethods.RestyleToModalDialog(
                new WindowInteropHelper(this).Handle);
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        
        Loaded += (_, _) =>
        {
            // The comparison with true also treats a null flag as disabled.
            if (Context.HomeCaller.IsAutosendEnabled == true)
            {
                SendCrashData();
            }
        };


        _sendButton.Click += (_, _) => SendCrashData();
    }

    private async void SendCrashData()
    {
        // In-house builds stop here with a notification and leave the window state untouched.
        if (Context.InHouse)
        {
            Primitives.Interactions.MessagingInteractions.ShowASubtleNotification(
                "This is an in-house build. Sending crash data is disabled.");
            return;
        }

        _statusTextBlock.Text = "Sending...";
        _progressGrid.Visibility = Visibility.Visible;
        _sendButton.Visibility = Visibility.Hidden;
        // Shutdown is blocked while the send is in flight.
        _shutdownButton.IsEnabled = false;

        // The network call runs on the thread pool so the UI stays responsive; the await returns
        // to the UI thread for the updates that follow.
        if (await System.Threading.Tasks.Task.Run(() => Context.HomeCaller.SendError(_exception)))
            _statusTextBlock.Text = "Crash data were sent.";
        else
        {
            _statusTextBlock.Text = "Could not send crash data.";
            // On failure the Send button comes back so the user can retry.
            _sendButton.Visibility = Visibility.Visible;
        }

        _progressGrid.Visibility = Visibility.Hidden;
        _shutdownButton.IsEnabled = true;
    }

    private static SfCircularProgressBar CreateProgressBar()
    {
        var progressBar = new SfCircularProgressBar
        {
            VerticalAlignment = VerticalAlignment.Center,
            IsIndeterminate = true,
            ShowProgressValue = false,
            AnimationDuration = TimeSpan.FromSeconds(2),
            TrackInnerRadius = 0,
            TrackOuterRadius = 0.45,
            TrackColor = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                GradientStops =
                [
                    new GradientStop(((SolidColorBrush)ThemeHelper.PrimaryAccentForeground).Color, 0),
                    new GradientStop(((SolidColorBrush)ThemeHelper.SecondaryAccentForeground).Color, 1.2)
                ]
            },
            IndicatorInnerRadius = 0.6,
            IndicatorOuterRadius = 0.75,
            ProgressColor = ThemeHelper.PrimaryAccentForeground
        };
        return progressBar;
    }
}
