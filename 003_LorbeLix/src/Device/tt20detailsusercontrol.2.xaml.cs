/*
 * Details panel for a TT20: on activation it sets DataContext to the view model and binds the top
 * and bottom input rows one way to two item lists. The bindings are disposed when the control
 * deactivates.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using ReactiveUI;

namespace LorbeLix.Device
{
    /// <summary>
    /// Control a details panel for a TT20.
    /// </summary>
    public partial class TT20DetailsUserControl : ReactiveUserControl<TT20DetailsViewModel>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public TT20DetailsUserControl()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                DataContext = ViewModel;

                this.OneWayBind(ViewModel,vm => vm.TopRowInputs,v => v._topInputs.ItemsSource).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.BottomRowInputs, v => v._bottomInputs.ItemsSource).DisposeWith(disposables);
            });
        }
    }
}
