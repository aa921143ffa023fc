/*
 * Pages through the devices of a synchronized setup: while active, mouse wheel turns and two
 * buttons drive SwitchDeviceCommand, and every subscription is disposed on deactivation.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;

namespace LorbeLix.Device
{
    /// <summary>
    /// Interaction logic for TTSyncDetailsUserControl.xaml
    /// </summary>
    public partial class TTSyncDetailsUserControl : ReactiveUserControl<TTSyncDetailsViewModel>
    {
        public TTSyncDetailsUserControl()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                DataContext = ViewModel;

                // Non-zero wheel deltas are throttled to the last one after 500 ms of quiet and
                // reduced to their sign, so a burst of scrolling moves one device. For example,
                // -120 becomes -1.
                this.Events().MouseWheel
                    .Where(args => args.Delta != 0)
                    .Throttle(TimeSpan.FromMilliseconds(500))
                    .Select(args => Math.Sign(args.Delta))
                    .InvokeCommand(this, x => x.ViewModel.SwitchDeviceCommand)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.SwitchDeviceCommand, v => v._previousButton).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SwitchDeviceCommand, v => v._nextButton).DisposeWith(disposables);
            });
        }
    }
}
