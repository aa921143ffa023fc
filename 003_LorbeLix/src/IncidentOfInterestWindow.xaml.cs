/*
 * Shows a dialog offering to send an unusual incident's exception through
 * Context.HomeCaller.SendError. SAVE starts the send on a background task while the status text,
 * spinner and disabled IGNORE button show progress. Success closes the dialog with a true result;
 * failure restores the buttons so the user can retry or ignore.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using LorbeLix.Primitives.Interactions;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Widgets;

namespace LorbeLix;

public partial class IncidentOfInterestWindow
{
    private readonly Exception _exception;

    public IncidentOfInterestWindow(Window owner, Exception exception)
    {
        InitializeComponent();
        ThemeSelector.ApplyCurrentTheme(this);
        Owner = owner;
        _exception = exception;
        // With an owner, the window is restyled as a modal dialog once its handle exists and is
        // kept off the taskbar.
        if (owner is not null)
        {
            SourceInitialized += (_, _) => PlatformMethods.RestyleToModalDialog(new WindowInteropHelper(this).Handle);
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        _sendButton.Click += (_, _) => SendIncidentData();
    }

    private async void SendIncidentData()
    {
        // In-house builds only show a notification and leave the dialog open.
        if (Context.InHouse)
        {
            MessagingInteractions.ShowASubtleNotification(
                "This is an in-house build. Sending crash data is disabled.");
            return;
        }

        _statusTextBlock.Text = "Sending...";
        _progressBar.Visibility = Visibility.Visible;
        _sendButton.Visibility = Visibility.Hidden;
        _ignoreButton.IsEnabled = false;
        var reportId = await Task.Run(() => Context.HomeCaller.SendError(_exception));
        if (reportId.IsSuccess)
        {
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
            return;
        }
        else
        {
            _statusTextBlock.Text = "Could not send data.";
            _progressBar.Visibility = Visibility.Collapsed;
            _sendButton.Visibility = Visibility.Visible;
            _ignoreButton.IsEnabled = true;
        }
    }
}
