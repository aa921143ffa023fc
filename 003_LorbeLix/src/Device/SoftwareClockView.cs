/*
 * Code-behind for the software clock panel: it resolves its view model from the Splat service
 * locator and ties the markup's named controls to that view model with ReactiveUI bindings. The
 * bindings are created each time the control is activated and are disposed through the
 * activation's disposable bag on deactivation, so they never build up across repeated activations.
 * Property bindings carry the clock settings and status, command bindings turn toggle-switch
 * events and button clicks into view-model commands, and a validation binding prints the view
 * model's rule failures. The public tooltip constants are read by the markup through x:Static.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using ReactiveUI.Validation.Formatters;
using ReactiveUI.Validation.Extensions;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Widgets;

namespace LorbeLix.Device;

public partial class SoftwareClockView : ReactiveUserControl<SoftwareClockViewModel>
{
    /// <summary>
    /// The tooltip texts are public constants because the markup reads them through x:Static; the
    /// label and the input in each row share one constant, so their hints are always the same.
    /// </summary>
    public const string ClockChannelToolTip =
        "Physical channel that is used as reference clock input. A software phase-locked loop (PLL) locks to this channel and rescales the time tags of all channels to its time base.";

    public const string ReferenceFrequencyToolTip =
        "The frequency of the reference clock. The value should not deviate from the real frequency by more than a few percent. An event divider can be set on the channel, before starting the reference clock, but this value must still be the original input frequency.";

    public const string AveragingPeriodsToolTip =
        "Number of clock periods to average over. Smaller values track frequency changes more quickly, which reduces the probability of losing the lock, but is more susceptible to signal noise. Larger values suppress signal noise better, but are more likely to lose the lock when the frequency drifts. Larger values can also increase the influence of phase noise of the internal clock.";

    public const string SyncChannelToolTip =
        "Optional. Physical channel providing a 1PPS (one-pulse-per-second) signal that marks each UTC second, used to align the time base to absolute time. This is useful for merging time-tag streams with merged network time taggers.";

    public const string SyncOffsetToolTip =
        "A manual offset of the 1PPS synchronization signal to the computer’s system time. This is necessary if the system time is badly aligned to the 1PPS signal of the synchronization system. As this might change from start-up to start-up, it is recommended to synchronize both, the synchronization system and the computer’s system time, to UTC.";

    /// <summary>
    /// The style trigger on the offset box shows this text instead of SyncOffsetToolTip while the
    /// box is disabled; ShowOnDisabled lets it appear at all.
    /// </summary>
    public const string SyncOffsetDisabledToolTip = "Only relevant when the synchronization channel is set.";

    public SoftwareClockView()
    {
        InitializeComponent();
        ViewModel = Locator.Current.GetService<SoftwareClockViewModel>();
        DataContext = ViewModel;
        
        this.WhenActivated(disposables =>
        {
            // Shows the status description lower-cased and in parentheses, for example "(locked)"
            // for a description of "Locked".
            this.OneWayBind(ViewModel, vm => vm.SoftwareClockStatus,
                    v => v._softwareClockStatusTextBlock.Text, status => $"({status.GetDescription().ToLower()})")
                .DisposeWith(disposables);

            // While the clock is Off the status text takes no space, so nothing follows the
            // "Software clock" label.
            this.OneWayBind(ViewModel, vm => vm.SoftwareClockStatus,
                    v => v._softwareClockStatusTextBlock.Visibility,
                    status => status == SoftwareClockStatus.None ? Visibility.Collapsed : Visibility.Visible)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                    vm => vm.ReferenceFrequency,
                    v => v._referenceFrequencyTextBox.Value)
                .DisposeWith(disposables);

            this.Bind(ViewModel,
                    vm => vm.AveragingPeriods,
                    v => v._averagingPeriodsTextBox.Value)
                .DisposeWith(disposables);

            // The view model keeps a long and the box edits a nullable double, so the value is
            // converted both ways. Clearing the box gives 0, and fractions are rounded with
            // Math.Round's default to-even rule: 2.5 becomes 2 and 3.5 becomes 4.
            this.Bind(ViewModel,
                    vm => vm.SynchronizationOffset,
                    v => v._synchronizationOffsetTextBox.Value,
                    vm => (double?)vm,
                    v => (long)Math.Round(v.GetValueOrDefault()))
                .DisposeWith(disposables);

            // The offset can be edited only once a synchronization channel is selected; this same
            // flag also swaps the box's tooltip through the style trigger.
            this.OneWayBind(ViewModel,
                    vm => vm.SynchronizationSelectorViewModel.IsChannelSelected,
                    v => v._synchronizationOffsetTextBox.IsEnabled)
                .DisposeWith(disposables);

            // IsOn follows IsClockOn in both directions, while the SwitchedOn and SwitchedOff
            // bindings below run the matching command when the switch's events fire.
            this.Bind(ViewModel, vm => vm.IsClockOn, v => v._softwareClockToggleSwitch.IsOn)
                .DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.IsBusy, v => v._busyIndicator.IsBusy).DisposeWith(disposables);

            this.OneWayBind(ViewModel, vm => vm.ClockChannelSelectorViewModel, v => v._clockChannelSelector.ViewModel)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, vm => vm.SynchronizationSelectorViewModel,
                    v => v._synchronizationChannelSelector.ViewModel)
                .DisposeWith(disposables);

            // The clear button is collapsed when there is no synchronization channel to clear.
            this.OneWayBind(ViewModel, vm => vm.SynchronizationSelectorViewModel.IsChannelSelected,
                    v => v._clearSyncChannelButton.Visibility,
                    isSelected => isSelected ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.SwitchSoftwareClockOnCommand, v => v._softwareClockToggleSwitch,
                    nameof(ToggleSwitch.SwitchedOn))
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.SwitchSoftwareClockOffCommand, v => v._softwareClockToggleSwitch,
                    nameof(ToggleSwitch.SwitchedOff))
                .DisposeWith(disposables);

            // The switch accepts input only while every validation rule passes.
            this.OneWayBind(ViewModel, vm => vm.ValidationContext.IsValid, v => v._softwareClockToggleSwitch.IsEnabled)
                .DisposeWith(disposables);

            // All settings inputs are disabled while the clock is on; they can be edited only
            // while it is off.
            this.OneWayBind(ViewModel, vm => vm.IsClockOn, v => v._controlArea.IsEnabled, activated => !activated)
                .DisposeWith(disposables);
            
            this.BindCommand(ViewModel, vm => vm.ClearSynchonizationChannelCommand, v => v._clearSyncChannelButton)
                .DisposeWith(disposables);
            
            this.BindCommand(ViewModel, vm => vm.ShowDocumentationCommand, v => v._infoButton)
                .DisposeWith(disposables);

            // All current validation messages are joined with line breaks into the red text block
            // under the settings.
            this.BindValidation(ViewModel,
                    v => v._errorsOutput.Text,
                    new SingleLineFormatter(Environment.NewLine))
                .DisposeWith(disposables);
        });

    }
}
