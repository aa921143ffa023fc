/*
 * Shows a processor's name with a "..." button that opens the Clone/Delete context menu, whose
 * commands bind to the view model through DataContext.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;

namespace LorbeLix.MeasurementViews
{
    public partial class ProcessorMiniView : ReactiveUserControl<ProcessorMiniViewModel>
    {
        public ProcessorMiniView()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                // The context menu's {Binding} commands resolve through DataContext, so it is set
                // to the view model on activation.
                DataContext = ViewModel;

                this.OneWayBind(ViewModel, vm => vm.Processor.Configuration.Name, v => v._measurementNameLabel.Text)
                    .DisposeWith(disposables);
            });

            _actionsButton.Click += (_, _) =>
            {
                _contextMenu.PlacementTarget = _layoutGrid;
                _contextMenu.IsOpen = true;
            };
        }
    }
}
