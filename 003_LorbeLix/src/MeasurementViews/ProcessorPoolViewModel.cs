/*
 * Keeps the processor list on screen in step with the shared channel list and manages which
 * processor is selected and edited. Channels that implement IProcessor flow from the channel list
 * through a filter and a transform into mini view models, which are bound on the main thread.
 * Adding, cloning and deleting all change the channel list, never the bound collection. Selecting
 * an entry replaces the configuration view model, and a new processor is selected once the bound
 * collection has caught up.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using DynamicData;
using DynamicData.Binding;
using ObservableExtensions = System.ObservableExtensions;
using Splat;

namespace LorbeLix.MeasurementViews;

public class ProcessorPoolViewModel : ReactiveObject
{
    public ReadOnlyObservableCollection<ProcessorMiniViewModel> ProcessorGroupViewModels => _processorGroupViewModels;
    private readonly ReadOnlyObservableCollection<ProcessorMiniViewModel> _processorGroupViewModels;

    public ProcessorMiniViewModel SelectedProcessor { get => _selectedProcessor; set => this.RaiseAndSetIfChanged(ref _selectedProcessor, value); }
    private ProcessorMiniViewModel _selectedProcessor;

    public ProcessorConfigurationViewModel ConfigurationViewModel { get => _configurationViewModel; set => this.RaiseAndSetIfChanged(ref _configurationViewModel, value); }
    private ProcessorConfigurationViewModel _configurationViewModel;

    public ReactiveCommand<Type, Unit> AddProcessorCommand { get; }

    /// <summary>
    /// Comes from the registered ChannelPool and is shared with the rest of the program. Every add
    /// and remove here goes through it.
    /// </summary>
    private readonly ChannelList _channelList = Locator.Current.GetService<ChannelPool>().NotNull().AvailableChannels;


    public ProcessorPoolViewModel()
    {
        // Non-processor channels are filtered out and each processor gets one mini view model. The
        // bound collection is updated on the main thread because the ListBox reads it.
        _channelList.List
            .Connect()
            .Filter(ch => ch is IProcessor)
            .Transform(ch => new ProcessorMiniViewModel((IProcessor)ch))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _processorGroupViewModels)
            .Subscribe();

        this.WhenAnyValue(vm => vm.SelectedProcessor)
            .Subscribe(prc =>
            {
                // The previous configuration view model is disposed on every selection change,
                // including a change to null, before a new one is built.
                ConfigurationViewModel?.Dispose();
                // Case order matters: the two specific types get dedicated view models, and any
                // other processor falls to the general one.
                ConfigurationViewModel = (prc?.Processor) switch
                {
                    null => null,
                    CombinationsProcessor c => new CombinationsProcessorConfigurationViewModel(c),
                    WeightedAverageProcessor a => new WeightedAverageProcessorConfigurationViewModel(a),
                    var p => new ProcessorConfigurationViewModel(p),
                };
            });

        AddProcessorCommand = ReactiveCommand.Create((Type processorType) =>
        {
            var processor = MeasurementFactory.Create<IProcessor>(processorType);
            AddProcessor(processor);
        });
    }


    private void AddProcessor(IProcessor processor)
    {
        // The factory's default name is made unique against the names already listed, so adding
        // the same kind twice gives distinct names.
        processor.Configuration.Name = Namer.MakeNameUnique(processor.Configuration.Name, ProcessorGroupViewModels.Select(x => x.Processor.Configuration.Name));
        _channelList.Add(processor);
        SetSelectedProcessor(processor);
    }


    internal void CloneProcessor(IProcessor existingProcessor)
    {
        // The copy is made through a serializer tied to the channel list. The new processor is
        // built from that copy by the original's type, and its unique name is based on the
        // original's name.
        var configuration = existingProcessor.Configuration.DeepCopy(new ConfigurationSerializer(_channelList));
        var newProcessor = MeasurementFactory.CreateProcessor<IProcessor>(existingProcessor.GetType(), configuration);
        newProcessor.Configuration.Name = Namer.MakeNameUnique(existingProcessor.Configuration.Name, ProcessorGroupViewModels.Select(x => x.Processor.Configuration.Name));

        _channelList.Add(newProcessor);
        SetSelectedProcessor(newProcessor);
    }


    internal void DeleteProcessor(IProcessor processor)
    {
        // Removing the processor from the channel list is enough, because the filter pipeline then
        // drops its mini view model.
        _channelList.Remove(processor);
    }


    private void SetSelectedProcessor(IProcessor processor)
    {
        // This is deferred to the main thread because the new mini view model appears only after
        // the ObserveOn step delivers the add. Queued behind that step, First finds the entry, and
        // it throws if the processor is not listed.
        RxSchedulers.MainThreadScheduler.Schedule(() =>
            SelectedProcessor = ProcessorGroupViewModels.First(x => x.Processor == processor)
        );
    }
}
