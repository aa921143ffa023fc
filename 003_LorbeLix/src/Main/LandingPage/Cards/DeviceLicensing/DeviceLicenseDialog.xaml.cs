/*
 * Code-behind for the modal device license window. Setting ViewModel also makes it the DataContext
 * for bindings. Once the native handle exists, the window is restyled as a modal dialog. Closing
 * is cancelled while the view model reports busy. The device list's selection feeds SelectedDevice
 * and is kept from being cleared.
 */
using System.Windows;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Widgets;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Syncfusion.Windows.Shared;

namespace LorbeLix.Main.LandingPage.Cards.DeviceLicensing;

public partial class DeviceLicenseDialog : ChromelessWindow, IViewFor<DeviceLicenseDialogViewModel>
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(DeviceLicenseDialogViewModel), typeof(DeviceLicenseDialog), new PropertyMetadata(null,
            (o, args) =>
            {
                ((DeviceLicenseDialog)o).DataContext = args.NewValue;
            }));

    public DeviceLicenseDialog()
    {
        this.InitializeComponent();
        ThemeSelector.ApplyCurrentTheme(this);
        this.SourceInitialized += (_, _) => 
            PlatformMethods.RestyleToModalDialog(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        // The |= keeps a cancel that an earlier handler already set.
        Closing += (_, args) => args.Cancel |= (ViewModel?.IsBusy ?? false);
    }

    private void OnSelectedDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        var listView = (ListBox)sender;
        // try source
        if (listView.SelectedItem is DeviceLicenseOverview overview)
        {
            ViewModel.NotNull().SelectedDevice = overview;
        }
        // revert if clearing is not wanted
        else if (e.RemovedItems.Count == 1 && listView.Items.Contains(e.RemovedItems[0]!))
        {
            listView.SetCurrentValue(Selector.SelectedItemProperty, e.RemovedItems[0]);
        }
    }

    public DeviceLicenseDialogViewModel? ViewModel
    {
        get => (DeviceLicenseDialogViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel { get => ViewModel; set => ViewModel = (DeviceLicenseDialogViewModel?)value; }
}
