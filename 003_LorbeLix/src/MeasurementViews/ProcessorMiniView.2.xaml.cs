/*
 * Code-behind for the compact processor view. Each time the view is activated, it makes its view
 * model the DataContext for XAML bindings and binds the processor name to the label. The actions
 * button opens the context menu anchored to the layout grid.
 */
using System.Reactive.Disposables;
using System.Windows;
using ReactiveUI;
using System.Reactive.Disposables.Fluent;

namespace LorbeLix.MeasurementViews;

/// <summary>
/// Logic for ProcessorMiniView.xaml
/// </summary>
public partial class ProcessorMiniView : ReactiveUserControl<ProcessorMiniViewModel>
{
  public ProcessorMiniView()
  {
    InitializeComponent();

    this.WhenActivated(disposables =>
                       {
                         DataContext = ViewModel; // data context propagates to all child elements

                         // update measurement name and icons
                         this.OneWayBind(ViewModel, vm => vm.Processor.Configuration.Name,
                                         v => v._measurementNameLabel.Text)
                             .DisposeWith(disposables);
                       });

    // Attached once in the constructor rather than in WhenActivated, so the handler is kept across
    // activations.
    _actionsButton.Click += (_, _) =>
                            {
                              _contextMenu.PlacementTarget = _layoutGrid;
                              _contextMenu.IsOpen          = true;
                            };
  }
}
