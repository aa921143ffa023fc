/*
 * Builds the settings panel for one measurement configuration and wires it to its view model each
 * time the control is activated. The property grid gets its editors and documentation links from
 * the configuration's concrete type. The name box, hidden properties, running state,
 * configuration, channel groups and the add-group command are bound through ReactiveUI. Channel
 * editing is blocked and covered when the view model marks channels read-only. The reference clock
 * link button is disabled while in the creator and otherwise opens the home tab detailed view.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using static LorbeLix.Measurements.FileWriterMeasurement;
using static LorbeLix.Measurements.Histogram2DMeasurement;
using LorbeLix.Utilities;

namespace LorbeLix.MeasurementViews;

/// <summary>
///     Interaktionslogik für MeasurementConfigurationView.xaml
/// </summary>
public partial class MeasurementConfigurationView : ReactiveUserControl<MeasurementConfigurationViewModel>
{
    public MeasurementConfigurationView()
    {
        InitializeComponent();
        // Bindings added to the disposable are released when the control deactivates, and all of
        // this setup runs again on each activation.
        this.WhenActivated(disposable =>
        {
            // Only a file writer configuration asks the property grid for the special value
            // editor.
            var useSpecialValueEditor = ViewModel!.Configuration is FileWriterConfiguration;
            _propertyGrid.InitializeCustomEditors(useSpecialValueEditor);
            SetPropertyDocumentationLinks();

            // Setting DataContext lets bindings declared in XAML resolve against the same view
            // model.
            DataContext = ViewModel;

            // These are set once per activation rather than bound, so a later change to
            // AreChannelsReadOnly shows only after reactivation.
            _channelGrid.IsEnabled = !ViewModel.AreChannelsReadOnly;
            _simulationChannelCoverBorder.Visibility =
                ViewModel.AreChannelsReadOnly ? Visibility.Visible : Visibility.Collapsed;

            this.Bind(ViewModel, vm => vm.Configuration.Name, v => v._nameTextBox.Text)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, vm => vm.HiddenProperties,
                v => v._propertyGrid.PropertyGrid.HidePropertiesCollection).DisposeWith(disposable);

            this.OneWayBind(ViewModel, vm => vm.IsMeasurementRunning, v => v._propertyGrid.IsMeasurementRunning)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, vm => vm.Configuration,
                    v => v._propertyGrid.Configuration)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, vm => vm.ChannelGroups,
                    v => v._channelGroupsItemsControl.ItemsSource)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, vm => vm.AddChannelGroupCommand, v => v._addChannelGroupButton)
                .DisposeWith(disposable);

            // A false value collapses the button, so it takes up no layout space.
            this.OneWayBind(ViewModel, vm => vm.CanAddChannelGroups,
                    v => v._addChannelGroupButton.Visibility,
                    v => v
                        ? Visibility.Visible
                        : Visibility.Collapsed)
                .DisposeWith(disposable);

            this.OneWayBind(ViewModel, vm => vm.ShowReferenceClockUi,
                    v => v._referenceClockGrid.Visibility,
                    v => v
                        ? Visibility.Visible
                        : Visibility.Collapsed)
                .DisposeWith(disposable);

            // If somebody else changes the configuration while the properties view got focus, clicking somewhere else will overwrite changes from outside which is undesired.
            // To prevent this, we reset the TextBox to the actual configuration name value.
            _nameTextBox.Events().LostFocus
                .Subscribe(_ => { _nameTextBox.Text = ViewModel.Configuration.Name; }).DisposeWith(disposable);

            // InCreator is read once here to choose between the disabled button with a tooltip and
            // an active click handler.
            if (ViewModel.InCreator)
            {
                //disable because actually not useful until the configuration is turned into a measurement or assigned to one
                _linkSoftwareClockButton.IsEnabled = false;
                _linkSoftwareClockButton.ToolTip =
                    "The measurement must be added first before you can configure the reference software clock.";
            }
            else
            {
                _linkSoftwareClockButton.Events().Click
                    .Subscribe(_ =>
                    {
                        DockingHelperService.Instance.ActivateHomeTabDetailedView();
                    }).DisposeWith(disposable);
            }
        });
    }

    /// <summary>
    /// Clearing the links first keeps repeated activations from stacking duplicate links, and only
    /// a Histogram2D configuration gets the link on the Normalized property.
    /// </summary>
    private void SetPropertyDocumentationLinks()
    {
        _propertyGrid.PropertyGrid.ClearLinks();
        if (ViewModel!.Configuration is Histogram2DConfiguration)
            _propertyGrid.PropertyGrid.AddLink("Normalized", "Documentation of normalized data",
                DocumentationHelperService.OpenOfflineHistogram2DNormalizationDocumentation);
    }
}
