/*
 * Shows the processors as a list, a configuration panel for the selected one, and five buttons
 * that each add a processor of a fixed type. The constructor builds the controls, registers the
 * activation callback and swaps the "(+)" marker in the button captions for a plus symbol. On
 * activation the callback binds the list and its selection to the view model, shows one of two
 * borders depending on whether anything is selected, and hands the configuration view model to its
 * host. It also points every add button at one shared command, passing the processor type as the
 * parameter. Each binding is tied to the activation's disposables, so it is released on
 * deactivation.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using ReactiveUI;
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Visuals;
using LorbeLix.Measurements;

namespace LorbeLix.MeasurementViews;

public partial class ProcessorPoolView : ReactiveUserControl<ProcessorPoolViewModel>
{
    public ProcessorPoolView()
    {
        InitializeComponent();
        this.WhenActivated(WhenActivatedCallback);
        // Runs after InitializeComponent because the buttons only exist once the XAML has been
        // loaded.
        Patch();
    }

    private void Patch()
    {
        foreach (var tl in new[] { _addCoincidencesProcessorButton, _addDelayedChannelProcessorButton, _addGatedChannelProcessorButton, _addCombinationsProcessorButton, _addCombinerProcessorButton })
        {
            // Expects each caption to be set as plain text in the XAML, since Content is cast to
            // string before the replace.
            tl.Content = ((string)tl.Content).Replace("(+)", "➕");
        }
    }

    private void WhenActivatedCallback(CompositeDisposable disposables)
    {
        // Lets bindings declared in the XAML resolve against the same view model that the code
        // bindings use.
        DataContext = ViewModel;

        // processor list
        this.OneWayBind(ViewModel, vm => vm.ProcessorGroupViewModels, v => v._processorListBox.ItemsSource)
            .DisposeWith(disposables);

        // Two-way, so a selection made in code, such as after adding or cloning, also highlights
        // the item in the list.
        this.Bind(ViewModel, vm => vm.SelectedProcessor, v => v._processorListBox.SelectedItem)
            .DisposeWith(disposables);

        // processor configuration side

        this.OneWayBind(ViewModel, vm => vm.SelectedProcessor, v => v._configurationBorder.Visibility,
                prc => prc == null ? Visibility.Collapsed : Visibility.Visible)
            .DisposeWith(disposables);

        // Mirrors the binding above with the cases swapped, so exactly one of the two borders is
        // visible at a time.
        this.OneWayBind(ViewModel, vm => vm.SelectedProcessor, v => v._noConfigurationBorder.Visibility,
                prc => prc == null ? Visibility.Visible : Visibility.Collapsed)
            .DisposeWith(disposables);

        // The host shows a view for whichever configuration view model the pool builds after each
        // selection change.
        this.OneWayBind(ViewModel, vm => vm.ConfigurationViewModel, v => v._configurationViewHost.ViewModel)
            .DisposeWith(disposables);


        // add processor command
        _addCoincidencesProcessorButton.CommandParameter = typeof(CoincidencesProcessor);
        // The parameter is set before binding so the command receives the Type to create, and the
        // other buttons follow the same pattern.
        this.BindCommand(ViewModel, vm => vm.AddProcessorCommand, v => v._addCoincidencesProcessorButton)
            .DisposeWith(disposables);


        _addDelayedChannelProcessorButton.CommandParameter = typeof(DelayedChannelProcessor);
        this.BindCommand(ViewModel, vm => vm.AddProcessorCommand, v => v._addDelayedChannelProcessorButton)
            .DisposeWith(disposables);


        _addGatedChannelProcessorButton.CommandParameter = typeof(GatedChannelProcessor);
        this.BindCommand(ViewModel, vm => vm.AddProcessorCommand, v => v._addGatedChannelProcessorButton)
            .DisposeWith(disposables);


        _addCombinerProcessorButton.CommandParameter = typeof(CombinerProcessor);
        this.BindCommand(ViewModel, vm => vm.AddProcessorCommand, v => v._addCombinerProcessorButton)
            .DisposeWith(disposables);


        _addCombinationsProcessorButton.CommandParameter = typeof(CombinationsProcessor);
        this.BindCommand(ViewModel, vm => vm.AddProcessorCommand, v => v._addCombinationsProcessorButton)
            .DisposeWith(disposables);
    }
}
