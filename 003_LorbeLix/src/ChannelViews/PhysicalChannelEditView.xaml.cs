/*
 * Code-behind for a ReactiveUI WPF view that edits a physical channel's timing, event-divider and
 * trigger settings. The constructor loads the XAML and hands BindControls to WhenActivated, and
 * every binding made there joins the activation's CompositeDisposable, so it lives only while the
 * view is active. The channel's edge picks which of two group boxes shows. Each numeric box gets
 * its limits, unit and unit factor one way, then its value two way, committed on Enter or lost
 * focus. IsVirtualDevice hides, locks or disables the divider and trigger inputs.
 */
using System.Reactive.Disposables;
using System.Windows;
using ReactiveUI;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.ChannelViews;

public partial class PhysicalChannelEditView
{
    public PhysicalChannelEditView()
    {
        InitializeComponent();
        // Bindings are rebuilt on each activation and disposed on deactivation, so activating the
        // view again does not stack duplicate subscriptions.
        this.WhenActivated(BindControls);
    }

    private void BindControls(CompositeDisposable disposables)
    {
        // Points XAML markup bindings at the same view model that the code bindings below use.
        DataContext = ViewModel;

        // Each group box tests for one edge value, so for a Falling channel the rising box is
        // collapsed and the falling box is visible. An edge that is neither Rising nor Falling
        // collapses both.
        this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.ChannelEdge, v => v._risingEdgeGroupBox.Visibility,
            vv => vv == ChannelEdge.Rising ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);

        this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.ChannelEdge, v => v._fallingEdgeGroupBox.Visibility,
            vv => vv == ChannelEdge.Falling ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposables);

#region Rising Edge
        // Minimum, maximum, unit and unit factor only flow from the model to the box; the box
        // never writes them back.
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DeadTimeP.MaxValue, v => v._pChDeadTimeTxtBx.Maximum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DeadTimeP.MinValue, v => v._pChDeadTimeTxtBx.Minimum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DeadTimeP.Unit, v => v._pChDeadTimeTxtBx.Unit)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DeadTimeP.ExpectedUnitFactor,
            v => v._pChDeadTimeTxtBx.ExpectedUnitFactor).DisposeWith(disposables);
        // The box edits a nullable double while the model holds a long; writing back truncates
        // toward zero, and an empty box leaves the model at its last value.
        this.Bind(ViewModel, vm => vm.PhysicalChannel.DeadTimeP.Value, v => v._pChDeadTimeTxtBx.Value, _pChDeadTimeTxtBx.UpdateOnEnterAndLostFocus(),
            vm => (double?)vm,
            vv => (long)(vv ?? ViewModel!.PhysicalChannel.DeadTimeP.Value)).DisposeWith(disposables);

        // Delay follows the same pattern as dead time: an entry of 12.9 is stored as 12 and -3.7
        // as -3.
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DelayP.MaxValue, v => v._pChDelayTxtBx.Maximum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DelayP.MinValue, v => v._pChDelayTxtBx.Minimum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DelayP.Unit, v => v._pChDelayTxtBx.Unit).DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DelayP.ExpectedUnitFactor,
            v => v._pChDelayTxtBx.ExpectedUnitFactor).DisposeWith(disposables);
        this.Bind(ViewModel, vm => vm.PhysicalChannel.DelayP.Value, v => v._pChDelayTxtBx.Value, _pChDelayTxtBx.UpdateOnEnterAndLostFocus(),
            vm => (double?)vm,
            vv => (long)(vv ?? ViewModel!.PhysicalChannel.DelayP.Value)).DisposeWith(disposables);


        // Event dividers are unsigned in the model but shown through a long? box; a cleared box
        // or a negative entry leaves the model at its last value.
        this.Bind(ViewModel, vm => vm.PhysicalChannel.EventDividerP, v => v._pChEventDividerTxtBx.Value, _pChEventDividerTxtBx.UpdateOnEnterAndLostFocus(), vm => (long?)vm,
            vv => vv is >= 0 ? (uint)vv.Value : ViewModel!.PhysicalChannel.EventDividerP).DisposeWith(disposables);
        // On a virtual device the editable divider box is collapsed and the read-only text block
        // bound next takes its place.
        this.OneWayBind(ViewModel, vm => vm.IsVirtualDevice,
            v => v._pChEventDividerTxtBx.Visibility,
            value => value ? Visibility.Collapsed : Visibility.Visible).DisposeWith(disposables);
        // No converter is given, so ReactiveUI's built-in bool-to-Visibility conversion applies:
        // true shows the text block and false collapses it. This is the inverse of the box above,
        // so exactly one of the two is visible.
        this.OneWayBind(ViewModel, vm => vm.IsVirtualDevice,
            v => v._pChReadOnlyEventDividerTxtBlock.Visibility).DisposeWith(disposables);
#endregion

#region Falling Edge
        // The falling-edge group mirrors the rising-edge one, using the N properties and the _nCh
        // boxes.
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DeadTimeN.MaxValue, v => v._nChDeadTimeTxtBx.Maximum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DeadTimeN.MinValue, v => v._nChDeadTimeTxtBx.Minimum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DeadTimeN.Unit, v => v._nChDeadTimeTxtBx.Unit)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DeadTimeN.ExpectedUnitFactor,
            v => v._nChDeadTimeTxtBx.ExpectedUnitFactor).DisposeWith(disposables);
        this.Bind(ViewModel, vm => vm.PhysicalChannel.DeadTimeN.Value, v => v._nChDeadTimeTxtBx.Value, _nChDeadTimeTxtBx.UpdateOnEnterAndLostFocus(),
            vm => (double?)vm,
            vv => (long)(vv ?? ViewModel!.PhysicalChannel.DeadTimeN.Value)).DisposeWith(disposables);

        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DelayN.MaxValue, v => v._nChDelayTxtBx.Maximum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DelayN.MinValue, v => v._nChDelayTxtBx.Minimum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DelayN.Unit, v => v._nChDelayTxtBx.Unit).DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.DelayN.ExpectedUnitFactor,
            v => v._nChDelayTxtBx.ExpectedUnitFactor).DisposeWith(disposables);
        this.Bind(ViewModel, vm => vm.PhysicalChannel.DelayN.Value, v => v._nChDelayTxtBx.Value, _nChDelayTxtBx.UpdateOnEnterAndLostFocus(),
            vm => (double?)vm,
            vv => (long)(vv ?? ViewModel!.PhysicalChannel.DelayN.Value)).DisposeWith(disposables);

        // The divider follows the rising-edge rule: entering 8 stores 8u, while entering -1 or
        // clearing the box keeps the stored divider.
        this.Bind(ViewModel, vm => vm.PhysicalChannel.EventDividerN, v => v._nChEventDividerTxtBx.Value, _nChEventDividerTxtBx.UpdateOnEnterAndLostFocus(), vm => (long?)vm,
            vv => vv is >= 0 ? (uint)vv.Value : ViewModel!.PhysicalChannel.EventDividerN).DisposeWith(disposables);
        // The falling-edge divider is locked on a virtual device.
        this.OneWayBind(ViewModel, vm => vm.IsVirtualDevice,
            v => v._nChEventDividerTxtBx.IsReadOnly).DisposeWith(disposables);
#endregion

#region Input
        // Trigger-level limits, unit and factor are wired one way, like the timing boxes.
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.TriggerLevel.MaxValue, v => v._pchTrigLvlTxtBx.Maximum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.TriggerLevel.MinValue, v => v._pchTrigLvlTxtBx.Minimum)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.TriggerLevel.Unit, v => v._pchTrigLvlTxtBx.Unit)
            .DisposeWith(disposables);
        this.OneWayBind(ViewModel, vm => vm.PhysicalChannel.TriggerLevel.ExpectedUnitFactor,
            v => v._pchTrigLvlTxtBx.ExpectedUnitFactor).DisposeWith(disposables);
        // No converter functions are passed here, so the box's value goes to the model as it is
        // when Enter is pressed or focus is lost.
        this.Bind(ViewModel, vm => vm.PhysicalChannel.TriggerLevel.Value, v => v._pchTrigLvlTxtBx.Value, _pchTrigLvlTxtBx.UpdateOnEnterAndLostFocus())
            .DisposeWith(disposables);
        // A virtual device disables the trigger box entirely. By contrast, the falling divider is
        // only made read-only and the rising divider is swapped for a text block.
        this.OneWayBind(ViewModel, vm => vm.IsVirtualDevice,
            v => v._pchTrigLvlTxtBx.IsEnabled,
            v => !v).DisposeWith(disposables);
        // This binding passes no update trigger, so a toggle reaches the model as soon as it
        // changes, not on Enter or lost focus like the text boxes.
        this.Bind(ViewModel, vm => vm.PhysicalChannel.IsTestChannel, v => v._pchIsTestTxtBx.IsOn).DisposeWith(disposables);
#endregion
    }
}
