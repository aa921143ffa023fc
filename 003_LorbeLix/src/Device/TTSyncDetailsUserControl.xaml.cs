/*
 * Code-behind that lets the user step through synchronized devices: mouse-wheel turns and the two
 * arrow buttons all run the view model's SwitchDeviceCommand with a direction of -1 or +1.
 */
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;

namespace LorbeLix.Device;

/// <summary>
/// Shows the details of a synchronized instrument.
/// </summary>
public partial class TTSyncDetailsUserControl
{
    public TTSyncDetailsUserControl()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // Zero-delta wheel events are dropped, and Throttle waits for 500 ms of quiet, so a
            // burst of scrolling moves one device in the sign of its last turn.
            DataContext = ViewModel;
            // React on scrolling
            this.Events().MouseWheel
                .Where(args => args.Delta != 0)
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Select(args => Math.Sign(args.Delta))
                .InvokeCommand(this, x => x.ViewModel!.SwitchDeviceCommand!)
                .DisposeWith(disposables);


            // Bind the button commands to the ViewModel
            this.BindCommand(ViewModel, vm => vm.SwitchDeviceCommand!, v => v._previousButton)
                .DisposeWith(disposables);
            // Each button's direction comes from its CommandParameter in XAML.
            this.BindCommand(ViewModel, vm => vm.SwitchDeviceCommand!, v => v._nextButton)
                .DisposeWith(disposables);

        });
    }
}
