/*
 * Shows a modal, themed, chromeless dialog for a custom Ethernet connection and connects it to its
 * view model through ReactiveUI. Assigning ViewModel also sets DataContext, so the XAML bindings
 * follow the current view model.
 */
using System.Windows;
using System.Windows.Interop;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;
using LorbeLix.Widgets;
using Syncfusion.Windows.Shared;

namespace LorbeLix.Main.LandingPage.Cards;

public partial class CustomEthernetConnectionDialog : ChromelessWindow, IViewFor<CustomEthernetConnectionDialogViewModel>, IActivatableView
{
    public CustomEthernetConnectionDialog()
    {
        InitializeComponent();
        // The theme is applied after InitializeComponent, once the XAML-defined elements exist.
        ThemeSelector.ApplyCurrentTheme(this);

        // The window handle exists only from SourceInitialized on, so the modal restyling waits
        // for that event.
        SourceInitialized += (_, _) => PlatformMethods.RestyleToModalDialog(new WindowInteropHelper(this).Handle);
    }

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(CustomEthernetConnectionDialogViewModel),
        typeof(CustomEthernetConnectionDialog),
        new PropertyMetadata(null, (o, args) => { (o as CustomEthernetConnectionDialog)!.DataContext = args.NewValue; })
    );

    public CustomEthernetConnectionDialogViewModel? ViewModel
    {
        get => (CustomEthernetConnectionDialogViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        // A value of another type makes this cast throw InvalidCastException.
        set => ViewModel = (CustomEthernetConnectionDialogViewModel?)value;
    }
}
