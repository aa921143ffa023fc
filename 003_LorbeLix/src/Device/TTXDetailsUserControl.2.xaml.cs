/*
 * Code-behind for a ReactiveUI user control that shows a view model's input list and an LED on/off
 * switch. Bindings are created only when the view is activated and are released through the
 * disposables when it deactivates.
 */
using LorbeLix.Widgets;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace LorbeLix.Device
{
    public partial class TTXDetailsUserControl : ReactiveUserControl<TTXDetailsViewModel>
    {
        public TTXDetailsUserControl()
        {
            InitializeComponent();

            #region bindings
            this.WhenActivated(disposables =>
            {
                // Setting DataContext lets ordinary XAML bindings resolve against the same view
                // model that the typed bindings below use.
                DataContext = ViewModel;

                this.OneWayBind(
                    ViewModel,
                    vm => vm.Inputs,
                    v => v._inputs.ItemsSource)
                        .DisposeWith(disposables);

                // Two-way binding, so flipping the switch writes AreLedsEnabled back through the
                // nested LedViewModel.
                this.Bind(
                    ViewModel,
                    vm => vm.LedViewModel.AreLedsEnabled,
                    v => v._toggleLED.IsOn)
                        .DisposeWith(disposables);

            });
            #endregion
        }
    }
}
