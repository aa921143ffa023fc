/*
 * Keeps a live list of the processors found among the channel pool's available channels and drives
 * selection, configuration, add, clone and delete for them. Processors are stored in the shared
 * channel list itself, and the constructor projects every IProcessor entry into a
 * ProcessorMiniViewModel collection that is updated on the main thread. Whenever the selection
 * changes, the previous configuration view model is disposed and a new one is built for the new
 * selection. Adding and cloning both give the processor a unique name, put it in the channel list,
 * and then select it through the main-thread scheduler.
 */
using System;
using System.Linq;
using DynamicData;
using ReactiveUI;
using Splat;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.MeasurementViews;

public class ProcessorPoolViewModel : ReactiveObject
{
    private readonly ReadOnlyObservableCollection<ProcessorMiniViewModel> _processorGroupViewModels;
    public ReadOnlyObservableCollection<ProcessorMiniViewModel> ProcessorGroupViewModels => _processorGroupViewModels;

    private ProcessorMiniViewModel _selectedProcessor = default!;

    public ProcessorMiniViewModel SelectedProcessor
    {
        get => _selectedProcessor;
        set => this.RaiseAndSetIfChanged(ref _selectedProcessor, value);
    }

    private ProcessorConfigurationViewModel _configurationViewModel = default!;
    public ProcessorConfigurationViewModel ConfigurationViewModel
    {
        get => _configurationViewModel;
        set => this.RaiseAndSetIfChanged(ref _configurationViewModel, value);
    }

    public ReactiveCommand<Type, Unit> AddProcessorCommand { get; }

    /// <summary>
    /// Resolved once at construction, and all adds and removes go through this list so the
    /// projected collection follows them.
    /// </summary>
    private readonly ChannelList _channelList = Locator.Current.GetService<ChannelPool>().NotNull().AvailableChannels;

    public ProcessorPoolViewModel()
    {
        // Non-processor channels are filtered out, and ObserveOn makes every change to the bound
        // collection happen on the UI thread.
        _channelList.List
            .Connect()
            .Filter(ch => ch is IProcessor)
            .Transform(ch => new ProcessorMiniViewModel((IProcessor)ch))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _processorGroupViewModels)
            .Subscribe();

        // Replace the configuration view model whenever the selection changes
        this.WhenAnyValue(vm => vm.SelectedProcessor)
            .Subscribe(prc =>
            {
                // The null-conditional covers the first selection, when no configuration view
                // model exists yet.
                ConfigurationViewModel?.Dispose();

                if (prc != null)
                {
                    var proc = prc.NotNull().Processor;
                    // CombinationsProcessor gets its own configuration view model, and every other
                    // processor type uses the general one.
                    if (proc is CombinationsProcessor combinationsProcessor)
                    {
                        ConfigurationViewModel = new CombinationsProcessorConfigurationViewModel(combinationsProcessor);
                    }
                    else
                    {
                        ConfigurationViewModel = new ProcessorConfigurationViewModel(proc);
                    }
                }
                else
                {
                    // A null value leaves the view showing the "no configuration" border.
                    ConfigurationViewModel = null!;
                }
            });

        // Initialize commands
        AddProcessorCommand = ReactiveCommand.Create((Type processorType) =>
        {
            // The Type comes from the clicked button's CommandParameter.
            var prc = MeasurementFactory.Create<IProcessor>(processorType);
            AddProcessor(prc);
        });
    }

    // Add the processor to channel list
    private void AddProcessor(IProcessor processor)
    {
        // Set unique processor name before adding
        processor.Configuration.Name =
            Namer.MakeNameUnique(processor.Configuration.Name,
                ProcessorGroupViewModels.Select(x => x.Processor.Configuration.Name));

        _channelList.Add(processor);

        SetSelectedProcessor(processor);
    }

    internal void CloneProcessor(IProcessor existingProcessor)
    {
        var serializer = new ConfigurationSerializer(_channelList);
        // Copies the configuration through a serializer built over the channel list, so the clone
        // does not share it with the original.
        var conf = existingProcessor.Configuration.DeepCopy(serializer);
        // Keeps the original's runtime type, so the clone is the same kind of processor.
        var prc = MeasurementFactory.CreateProcessor<IProcessor>(existingProcessor.GetType(), conf);

        // Set unique processor name before adding
        prc.Configuration.Name =
            Namer.MakeNameUnique(existingProcessor.Configuration.Name,
                ProcessorGroupViewModels.Select(x => x.Processor.Configuration.Name));

        _channelList.Add(prc);


        SetSelectedProcessor(prc);
    }

    // Remove processor from Channel list
    internal void DeleteProcessor(IProcessor processor)
    {
        // The pipeline drops the matching mini view model when the channel list changes.
        _channelList.Remove(processor);
    }

    // Some operations are called from other threads - so this guarantees it will be set on main thread
    private void SetSelectedProcessor(IProcessor processor)
    {
        RxSchedulers.MainThreadScheduler.Schedule(() =>
        {
            // Matches by reference, so the item found is the one wrapping this exact processor
            // instance.
            SelectedProcessor = ProcessorGroupViewModels.First(x => x.Processor == processor);
        });
    }
}
