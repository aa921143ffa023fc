/*
 * Builds the device selection screen: on activation it ties the view model's device list, scan
 * state, workspace settings and automatic-selection flag to the controls, and follows the main
 * window's upgrade version when that window is an AppBootstrapperWindow. Clicks on device buttons
 * run the view model's SelectDeviceCommand, and license actions act on the DeviceFlavor held in
 * the sender's Tag. A folder dialog answers the view model's workspace interaction. Every reactive
 * binding is tied to the activation's disposables, so it is released on deactivation and rebuilt
 * on the next activation.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Main;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Primitives;
using LorbeLix.ViewModels;
using LorbeLix.Widgets;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using TextBlock = System.Windows.Controls.TextBlock;

namespace LorbeLix;

/// <summary>
///     Interaction logic for DeviceSelectorView.xaml
/// </summary>
public partial class DeviceSelectorView
{
    #region Constructors

    /// <summary>
    ///     Initialize an instance of <see cref="DeviceSelectorView" />.
    /// </summary>
    public DeviceSelectorView()
    {
        // One dialog is created here and reused for every workspace request handled below.
        _dialog = new FolderBrowserDialog();
        
        InitializeComponent();
        _openDownloadPageButton.Command = GeneralCommands.Upgrade;
        _openDownloadPageButton.CommandParameter = "update-landing-page";

        
        // All bindings live inside WhenActivated so they exist only while the view is active and
        // are removed with the disposables.
        this.WhenActivated(disposables =>
        {
            // The DataContext is set to the view model so that plain XAML bindings and element
            // DataContexts, such as the hyperlink's, see the view model.
            this.DataContext = ViewModel;
            // If the main window is not an AppBootstrapperWindow, the null-conditional gives null
            // and the upgrade bindings are skipped.
            var bootstrapperViewModel = (Application.Current.MainWindow as AppBootstrapperWindow)?.ViewModel;
            if (bootstrapperViewModel != null)
            {
                bootstrapperViewModel.WhenAnyValue(vm => vm.UpgradeVersion)
                    .BindTo(this, v => v._newVersionRun.Text)
                    .DisposeWith(disposables);
                
                // The download button is visible only while an upgrade version is known
                // (non-null).
                bootstrapperViewModel.WhenAnyValue(vm => vm.UpgradeVersion)
                    .Select(version => version is null ? Visibility.Collapsed : Visibility.Visible)
                    .BindTo(this, v => v._openDownloadPageButton.Visibility)
                    .DisposeWith(disposables);
            }
            
            this.OneWayBind(
                    ViewModel!,
                    vm => vm.AvailableDeviceFlavors,
                    v => v._deviceItemsControl.ItemsSource)
                .DisposeWith(disposables);

            // The device list and the no-device grid use opposite converters, so exactly one of
            // them is visible for any AnyDeviceAvailable value.
            this.OneWayBind(
                    ViewModel!,
                    vm => vm.AnyDeviceAvailable,
                    v => v._deviceItemsControl.Visibility,
                    available => available ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel!,
                    vm => vm.AnyDeviceAvailable,
                    v => v._noDeviceGrid.Visibility,
                    available => available ? Visibility.Collapsed : Visibility.Visible)
                .DisposeWith(disposables);

            // The initial-scan panel is shown until the scan completes, and then the no-device
            // panel replaces it.
            this.OneWayBind(
                    ViewModel!,
                    vm => vm.InitialScanCompleted,
                    v => v._initialScanPanel.Visibility,
                    completed => completed ? Visibility.Collapsed : Visibility.Visible)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel!,
                    vm => vm.InitialScanCompleted,
                    v => v._noDevicePanel.Visibility,
                    available => available ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposables);

            // Bind is two-way, so text typed into the box updates WorkspaceRoot, and changes to
            // WorkspaceRoot update the box.
            this.Bind(
                    ViewModel!,
                    vm => vm.WorkspaceRoot,
                    v => v._selectedWorkspaceRootTxtBx.Text)
                .DisposeWith(disposables);
            
            this.Bind(ViewModel!, 
                    vm => vm.UseDefaultWorkspace,
                    v => v._defaultWorkspaceToggle.IsOn)
                .DisposeWith(disposables);
            
            this.Bind(ViewModel!, 
                    vm => vm.ClearWorkspace,
                    v => v._clearWorkspaceToggle.IsOn)
                .DisposeWith(disposables);

            this.OneWayBind(
                    ViewModel!,
                    vm => vm.UseDefaultWorkspace,
                    v => v._selectedWorkspaceRootTxtBx.IsEnabled,
                    vv => !vv)
                .DisposeWith(disposables);
            
            // Hidden rather than Collapsed keeps the button's layout space, so nothing around it
            // moves when the default workspace is toggled.
            this.OneWayBind(
                    ViewModel!,
                    vm => vm.UseDefaultWorkspace,
                    v => v._selectWorkspaceButton.Visibility,
                    vv => vv ? Visibility.Hidden : Visibility.Visible)
                .DisposeWith(disposables);
            
            this.OneWayBind(
                    ViewModel!,
                    vm => vm.IsAutomaticSelectionEnabled,
                    v => v._automaticDeviceSelectionGrid.Visibility,
                    vv => vv ? Visibility.Visible : Visibility.Collapsed)
                .DisposeWith(disposables);
            
            this.BindCommand(ViewModel!, v => v.SelectWorkspaceCommand, v => v._selectWorkspaceButton)
                .DisposeWith(disposables);

            // The handler shows the folder dialog modally and returns the chosen path on OK; any
            // other result returns String.Empty.
            ViewModel.SelectWorkspaceInteraction.RegisterHandler(
                interaction =>
                {
                    var dialogResult = _dialog.ShowDialog();
                    interaction.SetOutput(dialogResult == System.Windows.Forms.DialogResult.OK
                        ? _dialog.SelectedPath
                        : String.Empty);
                }).DisposeWith(disposables);
            
            Loaded += (sender, args) =>
            {
                AdaptUserInterfaceToSize();
            };

            SizeChanged += (sender, args) =>
            {
                AdaptUserInterfaceToSize();
            };
        });
    }

    #endregion

    #region Event Handling Methods

    /// <summary>
    /// The virtual-device and computer-screen buttons are checked first and select a new default
    /// DeviceFlavor; other buttons must carry their DeviceFlavor in Tag.
    /// </summary>
    private void selectDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender == _virtualDeviceButton || sender == _computerScreenButton)
        {
            // Execute returns a cold observable, so Subscribe is what actually runs the command.
            ViewModel.SelectDeviceCommand.Execute(new DeviceFlavor()).Subscribe();
            return;
        }
        
        if (sender is Button { Tag: DeviceFlavor deviceFlavor })
        {
            // A null channel array counts as zero channels; such a device is refused with an error
            // box and is not selected.
            if ((deviceFlavor.LicensedChannels?.Length ?? 0) == 0)
            {
                Widgets.ChromelessMessageBox.Show(
                    "The device does not have any channels enabled." + "\n" +
                    "Please contact ElriVik and"          + "\n" +
                    "ask to issue a new device license."              + "\n" + "\n" +
                    "Then the license can be downloaded and"          + "\n" +
                    "applied by Time Tagger Lab.",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            ViewModel.SelectDeviceCommand.Execute(deviceFlavor).Subscribe();
        }
        else
        {
            Checker.ShouldNotBeHere();
        }
    }
    
    /// <summary>
    /// When a flavor's Border loads, a new license is requested unless the device uses a
    /// synchronizer; IncidentOfInterestException is passed to the application's handler.
    /// </summary>
    private async void flavor_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border { Tag: DeviceFlavor deviceFlavor })
        {
            if (!deviceFlavor.IsUsingSynchronizer)
            {
                try
                {
                    await deviceFlavor.ObtainNewLicense();
                }
                catch (IncidentOfInterestException incidentOfInterestException)
                {
                    ((App) Application.Current).HandleIncidentOfInterestException(incidentOfInterestException);
                }
            }
        }
        else
        {
            Checker.ShouldNotBeHere();
        }
    }

    private async void licenseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: DeviceFlavor deviceFlavor })
        {
            // The update element is shown before the license request starts.
            deviceFlavor.ShowLicenseUpdateElement = true;
            try
            {
                await deviceFlavor.ObtainNewLicense();
            }
            catch (IncidentOfInterestException incidentOfInterestException)
            {
                ((App) Application.Current).HandleIncidentOfInterestException(incidentOfInterestException);
            }
        }
        else
        {
            Checker.ShouldNotBeHere();
        }
    }

    /// <summary>
    /// Shows the full text as a tooltip only when the Viewbox has to shrink the text. For example,
    /// a 150-wide text block in a 100-wide Viewbox gets a tooltip, while an 80-wide one gets none.
    /// </summary>
    private void statusTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not TextBlock textBlock)
        {
            Checker.ShouldNotBeHere();
            return;
        }
        
        var textBlockViewbox = textBlock.GetLogicalParent<Viewbox>();
        if (textBlockViewbox is null)
        {
            Checker.ShouldNotBeHere();
            return;
        }
        
        var sizeExceeded = textBlockViewbox.ActualWidth < textBlock.ActualWidth ||
                           textBlockViewbox.ActualHeight < textBlock.ActualHeight;
        textBlock.ToolTip = sizeExceeded ? textBlock.Text : null;
    }

    /// <summary>
    /// Updates the license of the flavor held in the hyperlink's Tag. The view model is then
    /// refreshed only when the hyperlink's DataContext is a RealDeviceSelectorViewModel.
    /// </summary>
    private void licenseHyperlink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Hyperlink hyperlink)
        {
            if (hyperlink.Tag is DeviceFlavor deviceFlavor)
            {
                deviceFlavor.UpdateLicense();
                
                if (hyperlink.DataContext is RealDeviceSelectorViewModel realDevice)
                {
                    realDevice.Refresh();
                }
                else
                {
                    Checker.ShouldNotBeHere();
                }
            }
            else
            {
                Checker.ShouldNotBeHere();
            }
        }
        else
        {
            Checker.ShouldNotBeHere();
        }
    }

    #endregion

    #region General Methods

    /// <summary>
    /// The logo panel is shown only when the view is taller than 660 units; this runs on load and
    /// on each size change.
    /// </summary>
    private void AdaptUserInterfaceToSize()
    {
        _dockPanelTorvitecLogo.Visibility = this.ActualHeight > 660 ? Visibility.Visible : Visibility.Collapsed;
    }

    #endregion

    #region Fields and Properties

    private readonly FolderBrowserDialog _dialog;

    #endregion
}
