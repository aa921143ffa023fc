/*
 * Code-behind of the TT-X detail view: it lists the view model's single Inputs row under the
 * sketch and binds the LED toggle switch both ways to LedViewModel.AreLedsEnabled.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using LorbeLix.Instruments;

namespace LorbeLix.Device;

/// <summary>
/// GUI view for a TTX device
/// </summary>
public partial class TTXDetailsUserControl
{
    public TTXDetailsUserControl()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // Set on every activation; the bindings are disposed on deactivation and rebuilt on
            // the next activation.
            DataContext = ViewModel;
            
            // Render UI on ViewModel changes
            this.OneWayBind(ViewModel,
                    viewModel => viewModel.Inputs,
                    view => view._inputs.ItemsSource)
                .DisposeWith(disposables);
            
            this.Bind(ViewModel,
                vm => vm.LedViewModel.AreLedsEnabled,
                    view => view._toggleLED.IsOn)
                .DisposeWith(disposables);
            
        });
    }
}
