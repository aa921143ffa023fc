/*
 * Shows a themed dialog about a non-fatal exception, offering to send it. Success closes the
 * dialog with a true result. On failure the dialog restores its controls so the user can retry or
 * ignore. Unlike the emergency window, this dialog never sends on its own.
 */
using LorbeLix.Foundation;
using LorbeLix.Widgets;
using System;
using System.Windows;
using System.Windows.Interop;

namespace LorbeLix;

public partial class IncidentOfInterestWindow : Window
{
    private readonly Exception _exception;


    public IncidentOfInterestWindow(Window? owner, Exception exception)
    {
        InitializeComponent();
        // Theme is applied unconditionally, so Syncfusion must already be licensed when this
        // dialog is built.
        ThemeSelector.ApplyCurrentTheme(this);

        Owner = owner;
        _exception = exception;

        if (owner != null)
        {
            SourceInitialized += (_, _) => PlatformMethods.RestyleToModalDialog(
                new WindowInteropHelper(this).Handle);
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        _sendButton.Click += (_, _) => SendIncidentData();
    }

    private async void SendIncidentData()
    {
        if (Context.InHouse)
        {
            Primitives.Interactions.MessagingInteractions.ShowASubtleNotification(
                "This is an in-house build. Sending crash data is disabled.");
            return;
        }

        _statusTextBlock.Text = "Sending...";
        _progressBar.Visibility = Visibility.Visible;
        _sendButton.Visibility = Visibility.Hidden;
        _ignoreButton.IsEnabled = false;

        // Setting DialogResult closes a dialog opened with ShowDialog and returns true to the
        // caller.
        if (await System.Threading.Tasks.Task.Run(() => Context.HomeCaller.SendError(_exception)))
            DialogResult = true;
        else
        {
            _statusTextBlock.Text = "Could not send data.";
            _progressBar.Visibility = Visibility.Collapsed;
            _sendButton.Visibility = Visibility.Visible;
            _ignoreButton.IsEnabled = true;
        }
    }
}
