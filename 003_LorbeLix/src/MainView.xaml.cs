/*
 * Drives the main screen's status bar from the main view model, plus the log control's alarm
 * count. Status bar gestures are routed to view model commands, and the view model's settings and
 * about interactions are answered with modal dialogs. Everything is set up on activation and added
 * to one disposable group, so bindings and handlers end together on deactivation and are created
 * again on the next activation.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;

using ReactiveUI;

using Splat;

using LorbeLix.Foundation.MemoryMonitoring;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base.FileWriterMonitor;
using LorbeLix.ViewModels;
using LorbeLix.Widgets;

namespace LorbeLix;
public partial class MainView {
    public MainView() {
        this.InitializeComponent();

        this.WhenActivated(disposables => {
            // Each status value flows one way from the view model into the matching StatusControl
            // property.
            this.OneWayBind(this.ViewModel, vm => vm.SerialNumber, v => v._statusControl.SerialNumber)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.RealDeviceState, v => v._statusControl.RealDeviceState)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.Virtual, v => v._statusControl.Virtual)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.OverflowCount, v => v._statusControl.OverflowCount)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.Busy, v => v._statusControl.Busy)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.ActiveMeasurementsCount, v => v._statusControl.ActiveMeasurementsCount)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.UsesEthernetLink, v => v._statusControl.UsesEthernetLink)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.MemoryState, v => v._statusControl.MemoryState)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel, vm => vm.DiskForecasts, v => v._statusControl.DiskForecasts)
                .DisposeWith(disposables);

            // The alarm count comes from the LogControl resolved through Splat, not from the view
            // model, and is pushed into the status bar on every change.
            Locator.Current.GetService<LogControl>().WhenAnyValue(lc => lc.AlarmingRecordCount)
                .BindTo(this, v => v._statusControl.AlarmingLogRecordCount)
                .DisposeWith(disposables);

            // Commands are bound to StatusControl events by name: a double click on the overflow
            // count clears overflows, and a click on the alarm count opens the log viewer.
            this.BindCommand(this.ViewModel, vm => vm.ClearOverflowsCommand, v => v._statusControl, nameof(StatusControl.OverflowCountDoubleClick))
                .DisposeWith(disposables);

            this.BindCommand(this.ViewModel, vm => vm.OpenLogViewerCommand, v => v._statusControl, nameof(StatusControl.AlarmingLogRecordCountClick))
                .DisposeWith(disposables);

            // Each request builds a fresh dialog and view model, owned by the window that contains
            // this view, and blocks in ShowDialog until the dialog closes.
            _ = this.ViewModel.ApplicationSettingsInteraction.RegisterHandler(interaction => {
                new ApplicationSettingsView {
                    ViewModel = new ApplicationSettingsViewModel(),
                    Owner = Window.GetWindow(this),
                }.ShowDialog();
                // Setting the Unit output only after the dialog closes lets the view model's
                // awaiting call finish.
                interaction.SetOutput(System.Reactive.Unit.Default);
            }).DisposeWith(disposables);

            _ = this.ViewModel.AboutInteraction.RegisterHandler(interaction => {
                new AboutView {
                    ViewModel = new AboutViewModel(),
                    Owner = Window.GetWindow(this),
                }.ShowDialog();
                interaction.SetOutput(System.Reactive.Unit.Default);
            }).DisposeWith(disposables);
        });
    }
}
