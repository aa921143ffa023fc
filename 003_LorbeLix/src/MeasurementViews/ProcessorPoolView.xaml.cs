/*
 * Wires the processor pool screen to its view model. On activation it binds the processor list and
 * its two-way selection. It shows either the configuration host or the empty placeholder in the
 * right column, depending on whether a processor is selected. It connects the six add buttons to
 * one shared command, each passing a processor type. All bindings are disposed on deactivation and
 * rebuilt on the next activation.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;

namespace LorbeLix.MeasurementViews;

public partial class ProcessorPoolView : ReactiveUserControl<ProcessorPoolViewModel>
{
    public ProcessorPoolView()
    {
        InitializeComponent();
        // Bindings are created inside activation so they exist only while the control is shown,
        // and each DisposeWith tears them down when it leaves.
        this.WhenActivated(disposables => {
            DataContext = ViewModel;
            this.OneWayBind(ViewModel, x => x.ProcessorGroupViewModels, x => x._processorListBox.ItemsSource)
                .DisposeWith(disposables);
            // This binding is two-way. Clicking an item sets the view model's selection, and a
            // selection made in the view model, such as after adding a processor, highlights that
            // item.
            this.Bind(ViewModel, x => x.SelectedProcessor, x => x._processorListBox.SelectedItem)
                .DisposeWith(disposables);

            // The two borders share column 1 and always get opposite visibilities, so exactly one
            // of them shows. Hidden still reserves the element's layout space.
            this.OneWayBind(ViewModel, x => x.SelectedProcessor, x => x._configurationBorder.Visibility, prc => prc is null ? Visibility.Hidden : Visibility.Visible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.SelectedProcessor, x => x._noConfigurationBorder.Visibility, prc => prc is null ? Visibility.Visible : Visibility.Hidden).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.ConfigurationViewModel, x => x._configurationViewHost.ViewModel).DisposeWith(disposables);

            // Each button's parameter is the processor type that the shared AddProcessorCommand
            // receives and passes to the factory.
            _addCoincidencesProcessorButton.CommandParameter = typeof(CoincidencesProcessor);
            this.BindCommand(ViewModel, x => x.AddProcessorCommand, x => x._addCoincidencesProcessorButton).DisposeWith(disposables);
            _addDelayedChannelProcessorButton.CommandParameter = typeof(DelayedChannelProcessor);
            this.BindCommand(ViewModel, x => x.AddProcessorCommand, x => x._addDelayedChannelProcessorButton).DisposeWith(disposables);
            _addGatedChannelProcessorButton.CommandParameter = typeof(GatedChannelProcessor);
            this.BindCommand(ViewModel, x => x.AddProcessorCommand, x => x._addGatedChannelProcessorButton).DisposeWith(disposables);
            _addCombinerProcessorButton.CommandParameter = typeof(CombinerProcessor);
            this.BindCommand(ViewModel, x => x.AddProcessorCommand, x => x._addCombinerProcessorButton).DisposeWith(disposables);
            _addCombinationsProcessorButton.CommandParameter = typeof(CombinationsProcessor);
            this.BindCommand(ViewModel, x => x.AddProcessorCommand, x => x._addCombinationsProcessorButton).DisposeWith(disposables);
            _addWeightedAverageProcessorButton.CommandParameter = typeof(WeightedAverageProcessor);
            this.BindCommand(ViewModel, x => x.AddProcessorCommand, x => x._addWeightedAverageProcessorButton).DisposeWith(disposables);
        });

        // Runs once at construction, outside activation, after InitializeComponent has loaded the
        // buttons' text from XAML.
        Patch();
    }

    private void Patch()
    {
        foreach (var button in new Button[] { _addCoincidencesProcessorButton, _addDelayedChannelProcessorButton, _addGatedChannelProcessorButton, _addCombinationsProcessorButton, _addCombinerProcessorButton, _addWeightedAverageProcessorButton})
        {
            // The cast needs string content. Each "(+)" marker becomes a plus sign, so "(+)
            // Combiner" becomes "➕ Combiner".
            button.Content = ((string)button.Content).Replace("(+)", "➕");
        }
    }
}
