/*
 * Details panel for a Time Tagger Ultra: on activation it sets DataContext, binds the top and
 * bottom input rows one way to two item lists, and binds the LED toggle two way to AreLedsEnabled
 * on the view model's LedViewModel. All three bindings are disposed on deactivation.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using ReactiveUI;

namespace LorbeLix.Device
{
    /// <summary>
    /// Control a details panel for a Time Tagger Ultra.
    /// </summary>
    public partial class TTUltraDetailsUserControl : ReactiveUserControl<TTUltraDetailsViewModel>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public TTUltraDetailsUserControl()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                DataContext = ViewModel;

                this.OneWayBind(ViewModel, vm => vm.TopRowInputs, v => v._topInputs.ItemsSource).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.BottomRowInputs, v => v._bottomInputs.ItemsSource).DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.LedViewModel.AreLedsEnabled, v => v._toggleLED.IsOn).DisposeWith(disposables);
            });
        }
    }
}
