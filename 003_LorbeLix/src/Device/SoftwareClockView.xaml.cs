/*
 * Shows and edits a software clock's settings in a WPF control, with every control wired to the
 * view model through ReactiveUI bindings. The view model is resolved from the Splat locator when
 * the control is built. The bindings are created on each activation and disposed on deactivation.
 * The toggle switch both mirrors IsClockOn and fires the on and off commands. It is enabled only
 * while validation passes, and the settings area is locked while the clock runs.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Formatters;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Widgets;
using Unit = System.Reactive.Unit;

namespace LorbeLix.Device
{
    public partial class SoftwareClockView : ReactiveUserControl<SoftwareClockViewModel>
    {
        public SoftwareClockView()
        {
            // Must run first so the named controls exist before any binding touches them.
            InitializeComponent();

            // The view model comes from Splat's locator, so it must be registered there before
            // this control is constructed.
            ViewModel = Locator.Current.GetService<SoftwareClockViewModel>()!;

            // Setting DataContext lets plain XAML bindings reach the same view model instance.
            DataContext = ViewModel;
            // Everything added to disposables is torn down when the control deactivates, so the
            // bindings do not outlive the view.
            this.WhenActivated(disposables =>
            {
                // The status text is the lower-cased description in parentheses.
                this.OneWayBind(ViewModel,
                    vm => vm.SoftwareClockStatus,
                    v => v._softwareClockStatusTextBlock.Text,
                    status => $"({status.GetDescription().ToLower()})")
                .DisposeWith(disposables);
                // The status text is hidden entirely when the status is OFF.
                this.OneWayBind(ViewModel,
                    vm => vm.SoftwareClockStatus,
                    v => v._softwareClockStatusTextBlock.Visibility,
                    status => status == SoftwareClockStatus.OFF ? Visibility.Collapsed : Visibility.Visible)
                .DisposeWith(disposables);

                this.Bind(ViewModel,
                    vm => vm.ReferenceFrequency,
                    v => v._referenceFrequencyTextBox.Value)
                .DisposeWith(disposables);

                this.Bind(ViewModel,
                    vm => vm.AveragingPeriods,
                    v => v._averagingPeriodsTextBox.Value)
                .DisposeWith(disposables);

                // The offset is a long but the box holds a nullable double. Going back, null
                // becomes 0 and Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5
                // becomes 4.
                this.Bind(ViewModel,
                    vm => vm.SynchronizationOffset,
                    v => v._synchronizationOffsetTextBox.Value,
                    vm => (double) vm,
                    v => (long) Math.Round(v ?? 0))
                .DisposeWith(disposables);

                this.Bind(ViewModel,
                    vm => vm.IsClockOn,
                    v => v._softwareClockToggleSwitch.IsOn)
                .DisposeWith(disposables);

                this.Bind(ViewModel,
                    vm => vm.IsBusy,
                    v => v._busyIndicator.IsBusy)
                .DisposeWith(disposables);

                this.OneWayBind(ViewModel,
                        vm => vm.ClockChannelSelectorViewModel,
                        v => v._clockChannelSelector.ViewModel)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel,
                        vm => vm.SynchronizationSelectorViewModel,
                        v => v._synchronizationChannelSelector.ViewModel)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel,
                        vm => vm.SynchronizationSelectorViewModel.IsChannelSelected,
                        v => v._synchronizationChannelButton.Visibility,
                        isSelected => isSelected ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);

                // The switch's SwitchedOn and SwitchedOff events run the two commands, on top of
                // the two-way IsOn binding above.
                this.BindCommand(ViewModel,
                        vm => vm.SwitchSoftwareClockOnCommand,
                        v => v._softwareClockToggleSwitch,
                        nameof(ToggleSwitch.SwitchedOn))
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel,
                        vm => vm.SwitchSoftwareClockOffCommand,
                        v => v._softwareClockToggleSwitch,
                        nameof(ToggleSwitch.SwitchedOff))
                    .DisposeWith(disposables);

                // The switch can only be used while the view model's validation context reports
                // valid.
                this.OneWayBind(ViewModel,
                        vm => vm.ValidationContext.IsValid,
                        v => v._softwareClockToggleSwitch.IsEnabled)
                    .DisposeWith(disposables);

                // The value is inverted, so the settings area is disabled whenever the clock is
                // on.
                this.OneWayBind(ViewModel,
                        vm => vm.IsClockOn,
                        v => v._controlArea.IsEnabled,
                        activated => !activated)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel,
                        vm => vm.ClearSynchonizationChannelCommand,
                        v => v._synchronizationChannelButton)
                    .DisposeWith(disposables);

                // Validation messages are joined with newlines into one text block.
                this.BindValidation(ViewModel,
                        v => v._errorsOutput.Text,
                        new SingleLineFormatter(Environment.NewLine))
                    .DisposeWith(disposables);
            });
        }
    }
}
