/*
 * Code-behind of the TT20 detail view: on each activation it makes the view model the data context
 * and feeds its top and bottom input rows into the two horizontal item lists above and below the
 * device sketch.
 */
using System.Reactive.Disposables.Fluent;
using System.Windows;
using ReactiveUI;
using LorbeLix.Instruments;
using LorbeLix.Widgets;

namespace LorbeLix.Device;

/// <summary>
/// GUI view for a TT20 device
/// </summary>
public partial class TT20DetailsUserControl
{
    public TT20DetailsUserControl()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // Set on every activation so plain XAML bindings see the current view model.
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
        });
    }


}
