/*
 * Code-behind for the main view that, on each activation, wires the view model to the status
 * control. It sets up one-way bindings for device and measurement state, passes on the alarming
 * record count from the log control, triggers two commands from status control events, and opens
 * the settings and about windows as modal dialogs. Every subscription is added to the activation's
 * disposables, so it is removed when the view deactivates.
 */
namespace LorbeLix;

using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Windows;
using ReactiveUI.Validation;
using ReactiveUI;
using Splat;
using LorbeLix.ViewModels;

/// <summary>
/// Interaction logic for MainView.xaml
/// </summary>
public partial class MainView : ReactiveUserControl<MainViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MainView"/> class.
    /// </summary>
    public MainView()
    {
        // This must run before the activation wiring, because it creates the _statusControl that
        // every binding below targets.
        InitializeComponent();

        // ViewModel must be set before activation, because the handlers below dereference it with
        // the null-forgiving operator.
        this.WhenActivated(disposables =>
        {
            // Bind the view model state to the status control views
            this.OneWayBind(this.ViewModel,
                vm => vm.SerialNumber,
                v => v._statusControl.SerialNumber)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel,
                vm => vm.RealDeviceState,
                v => v._statusControl.RealDeviceState)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel,
                vm => vm.Virtual,
                v => v._statusControl.Virtual)
                .DisposeWith(disposables);

            // The overflow count shown here is reset through ClearOverflowsCommand, which is bound
            // to the same control below.
            this.OneWayBind(this.ViewModel,
                vm => vm.OverflowCount,
                v => v._statusControl.OverflowCount)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel,
                vm => vm.Busy,
                v => v._statusControl.Busy)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel,
                vm => vm.ActiveMeasurementsCount,
                v => v._statusControl.ActiveMeasurementsCount)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel,
                vm => vm.UsesEthernetLink,
                v => v._statusControl.UsesEthernetLink)
                .DisposeWith(disposables);

            this.OneWayBind(this.ViewModel,
                vm => vm.MemoryState,
                v => v._statusControl.MemoryState)
                .DisposeWith(disposables);

            // The log control comes from the Splat service locator, not from this view. The
            // null-forgiving operator assumes it has been registered there.
            var logControl = Locator.Current.GetService<Widgets.LogControl>()!;

            // WhenAnyValue emits the current count at once and then each change, so the status
            // control is up to date from activation onwards.
            logControl
                .WhenAnyValue(lc => lc.AlarmingRecordCount)
                .BindTo(this, v => v._statusControl.AlarmingLogRecordCount)
                .DisposeWith(disposables);

            // Binds to the status control's OverflowCountDoubleClick event by name, so raising
            // that event executes ClearOverflowsCommand.
            this.BindCommand(
                    this.ViewModel,
                    vm => vm.ClearOverflowsCommand,
                    v => v._statusControl,
                    "OverflowCountDoubleClick")
                .DisposeWith(disposables);

            // In the same way, clicking the alarming record count executes OpenLogViewerCommand.
            this.BindCommand(
                    this.ViewModel,
                    vm => vm.OpenLogViewerCommand,
                    v => v._statusControl,
                    "AlarmingLogRecordCountClick")
                .DisposeWith(disposables);

            // Register the interaction handler for the application settings interaction
            this.ViewModel!.ApplicationSettingsInteraction.RegisterHandler(
                interaction =>
                {
                    // Create the application settings view and set its view model
                    var view = new ApplicationSettingsView
                    {
                        ViewModel = new ApplicationSettingsViewModel(),
                        Owner = Window.GetWindow(this)
                    };

                    // ShowDialog blocks until the window closes, so the output is set only
                    // afterwards. The view model's handle call therefore finishes only once the
                    // user has closed the settings window, and the dialog result is ignored.
                    view.ShowDialog();

                    // Notify the interaction that it is complete
                    interaction.SetOutput(Unit.Default);
                })
                .DisposeWith(disposables);

            // Register the interaction handler for the about view model
            this.ViewModel.AboutInteraction.RegisterHandler(
                interaction =>
                {
                    // Create the about view and set its view model
                    var view = new AboutView
                    {
                        ViewModel = new AboutViewModel(),
                        Owner = Window.GetWindow(this)
                    };

                    // The settings pattern repeats: the interaction stays pending until this modal
                    // window closes. Each request builds a new AboutViewModel, so no state carries
                    // over between openings.
                    view.ShowDialog();

                    // Notify the interaction that it is complete
                    interaction.SetOutput(Unit.Default);
                })
                .DisposeWith(disposables);
        });
    }
}
