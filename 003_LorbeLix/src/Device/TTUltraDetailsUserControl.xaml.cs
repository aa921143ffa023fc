/*
 * Code-behind of the TT-Ultra detail view: on activation it shows the view model's top and bottom
 * input rows and ties the LED toggle switch over the sketch to the LED state.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using LorbeLix.Instruments;

namespace LorbeLix.Device;

/// <summary>
/// The details of a TT-Ultra device
/// </summary>
public partial class TTUltraDetailsUserControl
{
    public TTUltraDetailsUserControl()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // Assigned on every activation so XAML bindings use the current view model.
            DataContext = ViewModel;
            
            // Render UI on ViewModel changes
            this.OneWayBind(ViewModel,
                    viewModel => viewModel.TopRowInputs,
                    view => view._topInputs.ItemsSource)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel,
                    viewModel => viewModel.BottomRowInputs,
                    view => view._bottomInputs.ItemsSource)
                .DisposeWith(disposables);
            
            // Two-way: flipping the switch writes AreLedsEnabled through LedViewModel, and changes
            // there move the switch.
            this.Bind(ViewModel,
                vm => vm.LedViewModel.AreLedsEnabled,
                    view => view._toggleLED.IsOn)
                .DisposeWith(disposables);
            

        });
    }

}
