/*
 * Connects the measurement configuration view to its view model each time it is activated. It
 * prepares the property grid's editors, binds the name, the property grid, the channel groups and
 * the channel being edited to their controls, and wires the channel navigation buttons. Every
 * binding and subscription is tied to the activation's disposable, so it ends on deactivation. The
 * editing flag switches between the channel selection panel and the channel configuration panel,
 * and the back toggle button can also set that flag.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using LorbeLix.Measurements.Base;
using static LorbeLix.Measurements.FileWriterMeasurement;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;

namespace LorbeLix.MeasurementViews;

public partial class MeasurementConfigurationView : ReactiveUserControl<MeasurementConfigurationViewModel>
{
  public MeasurementConfigurationView()
  {
    InitializeComponent();

    // OnActivated runs on every activation, so all bindings are rebuilt each time the control
    // becomes active.
    this.WhenActivated(OnActivated);
  }

  private void OnActivated(CompositeDisposable disposable)
  {
    // The editor setup depends on the configuration's type, read once per activation, so replacing
    // Configuration while active does not rerun it.
    var isFileWriter = ViewModel.Configuration is FileWriterConfiguration;
    _propertyGrid.InitializeCustomEditors(isFileWriter);
    DataContext = ViewModel;

    // These two are set once rather than bound, so a later change to AreChannelsReadOnly shows
    // only after the next activation.
    _channelGrid.IsEnabled = !ViewModel.AreChannelsReadOnly;
    _simulationChannelCoverBorder.Visibility = ViewModel.AreChannelsReadOnly ? Visibility.Visible : Visibility.Collapsed;

    this.Bind(ViewModel, vm => vm.Configuration.Name, v => v._nameTextBox.Text)
      .DisposeWith(disposable);
    this.OneWayBind(ViewModel, vm => vm.HiddenProperties, v => v._propertyGrid.PropertyGrid.HidePropertiesCollection)
      .DisposeWith(disposable);
    this.OneWayBind(ViewModel, vm => vm.IsMeasurementRunning, v => v._propertyGrid.IsMeasurementRunning)
      .DisposeWith(disposable);
    this.OneWayBind(ViewModel, vm => vm.Configuration, v => v._propertyGrid.Configuration)
      .DisposeWith(disposable);

    this.OneWayBind(ViewModel, vm => vm.ChannelGroups, v => v._channelGroupsItemsControl.ItemsSource)
      .DisposeWith(disposable);
    this.BindCommand(ViewModel, vm => vm.AddChannelGroupCommand, v => v._addChannelGroupButton)
      .DisposeWith(disposable);
    this.OneWayBind(ViewModel, vm => vm.CanAddChannelGroups, v => v._addChannelGroupButton.Visibility,
        vv => vv ? Visibility.Visible : Visibility.Collapsed)
      .DisposeWith(disposable);

    this.OneWayBind(ViewModel, vm => vm.EditingChannelViewModel, v => v._channelControl.ViewModel)
      .DisposeWith(disposable);
    // Appends a colon to the label, so "Ch 1" is shown as "Ch 1:".
    this.OneWayBind(ViewModel, vm => vm.EditingChannel.ChannelLabel, v => v._channelTextBlock.Text,
        vv => vv + ":")
      .DisposeWith(disposable);
    this.OneWayBind(ViewModel, vm => vm.EditingChannel.Channel.SourceChannelNumber, v => v._channelNumberTextBlock.Text)
      .DisposeWith(disposable);
    this.OneWayBind(ViewModel, vm => vm.EditingChannel.Channel.DisplayName, v => v._channelDisplayNameTextBlock.Text)
      .DisposeWith(disposable);
    // Hidden rather than Collapsed keeps the pin grid's layout space for non-physical channels, so
    // the panel does not shift between channel types.
    this.OneWayBind(ViewModel, vm => vm.EditingChannel.Channel, v => v._pinGrid.Visibility,
        vv => vv is PhysicalChannel ? Visibility.Visible : Visibility.Hidden)
      .DisposeWith(disposable);

    this.OneWayBind(ViewModel, vm => vm.IsEditingChannel, v => v._channelConfigPanel.Visibility,
        vv => vv ? Visibility.Visible : Visibility.Collapsed)
      .DisposeWith(disposable);
    this.OneWayBind(ViewModel, vm => vm.IsEditingChannel, v => v._channelSelectionPanel.Visibility,
        vv => vv ? Visibility.Collapsed : Visibility.Visible)
      .DisposeWith(disposable);
    this.OneWayBind(ViewModel, vm => vm.ShowReferenceClockUi, v => v._referenceClockGrid.Visibility,
        vv => vv ? Visibility.Visible : Visibility.Collapsed)
      .DisposeWith(disposable);

    // This binding is two-way, so unchecking the toggle sets IsEditingChannel to false, and the
    // bindings above then bring the selection panel back.
    this.Bind(ViewModel, vm => vm.IsEditingChannel, v => v._backToggleButton.IsChecked)
      .DisposeWith(disposable);
    this.Bind(ViewModel, vm => vm.ValidationMessage, view => view._toast.Message)
      .DisposeWith(disposable);

    // When focus leaves the box, its text is reset to the configuration's name, so any edit the
    // model did not keep is dropped.
    _nameTextBox.Events().LostFocus
      .Subscribe(_ => _nameTextBox.Text = ViewModel.Configuration.Name)
      .DisposeWith(disposable);

    _navigatePreviousButton.Events().Click
      .Subscribe(_ =>
      {
        // The direction is set before cycling so the transition to the new channel uses it: going
        // back (-1) slides right, going forward (+1) slides left.
        _channelControl.Direction = TransitioningContentControl.TransitionDirection.Right;
        ViewModel.CycleEditingChannel(-1);
      })
      .DisposeWith(disposable);
    _navigateNextButton.Events().Click
      .Subscribe(_ =>
      {
        _channelControl.Direction = TransitioningContentControl.TransitionDirection.Left;
        ViewModel.CycleEditingChannel(1);
      })
      .DisposeWith(disposable);

    // The early return skips only the software clock click handler; all bindings above are already
    // registered.
    if (ViewModel.InCreator)
    {
      _linkSoftwareClockButton.IsEnabled = false;
      _linkSoftwareClockButton.ToolTip = "The measurement must be added first before you can configure the reference software clock.";
      return;
    }

    // This handler is added to the disposable, so it is removed when the view is deactivated.
    _linkSoftwareClockButton.Events().Click
      .Subscribe(_ => DockingHelperService.Instance.ActivateHomeTabDetailedView())
      .DisposeWith(disposable);
  }
}
