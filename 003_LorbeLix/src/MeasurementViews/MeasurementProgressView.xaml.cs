/*
 * Shows a MeasurementProgressViewModel through a progress bar, a countdown text and a tooltip that
 * holds the running capture duration. The bindings live only while the view is active.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;

namespace LorbeLix.MeasurementViews;

public partial class MeasurementProgressView
{
    public MeasurementProgressView()
    {
        this.InitializeComponent();

        // The activation scope disposes all four bindings when the view deactivates, so a replaced
        // ViewModel is no longer observed.
        this.WhenActivated(disposable =>
        {
            this.OneWayBind(this.ViewModel, vm => vm.IsIndeterminate, v => v._progressBar.IsIndeterminate)
                .DisposeWith(disposable);
            this.OneWayBind(this.ViewModel, vm => vm.Progress, v => v._progressBar.Progress)
                .DisposeWith(disposable);
            this.OneWayBind(this.ViewModel, vm => vm.Countdown, v => v._countdownTextBox.Text)
                .DisposeWith(disposable);
            this.OneWayBind(this.ViewModel, vm => vm.Countup, v => v._progressBar.ToolTip)
                .DisposeWith(disposable);
        });
    }
}
