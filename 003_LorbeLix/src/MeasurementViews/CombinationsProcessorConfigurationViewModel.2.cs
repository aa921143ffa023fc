/*
 * Wraps a combinations processor's configuration for the UI, keeping a read-only collection of
 * channel mask view models in step with the configuration's mask list and offering a command that
 * appends a new mask. A DynamicData pipeline turns each stored mask into a view model and applies
 * list changes on the main thread. The pipeline and the command are both tied to one disposable
 * group, which `Dispose` tears down before disposing the remaining mask view models and then the
 * base.
 */
using DynamicData;
using ReactiveUI;
using LorbeLix.Measurements;
using static LorbeLix.Measurements.CombinationsProcessor;
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace LorbeLix.MeasurementViews
{
    public sealed class CombinationsProcessorConfigurationViewModel : ProcessorConfigurationViewModel
    {
        private readonly CombinationsConfiguration _configuration;
        private readonly CompositeDisposable _cleanup = new();
        public ReadOnlyObservableCollection<ChannelMaskViewModel> ChannelMaskViewModels { get; }
        public ReactiveCommand<Unit, Unit> AddChannelMaskCommand { get; }

        public CombinationsProcessorConfigurationViewModel(CombinationsProcessor processor) : base(processor)
        {
            _configuration = (CombinationsConfiguration)Configuration;

            // Each mask added to the configuration gets a view model, and `DisposeMany` disposes a
            // view model when its mask leaves the list. The bound collection is filled on the main
            // thread; 25 is the reset threshold, the change count above which the bound list is
            // reset rather than updated item by item.
            _configuration.ChannelMasks.ToObservableChangeSet()
                .Transform(mask => new ChannelMaskViewModel(mask, Configuration.SingleChannelGroup))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .DisposeMany()
                .Bind(out var channelMaskViewmodels, 25)
                .Subscribe()
                .DisposeWith(_cleanup);
            ChannelMaskViewModels = channelMaskViewmodels;

            AddChannelMaskCommand = ReactiveCommand.Create(AddChannelMask).DisposeWith(_cleanup);
        }

        public override void Dispose()
        {
            _cleanup.Dispose();
            // The subscription is torn down first, so the bound collection stops changing before
            // this loop walks it.
            foreach (var mvm in ChannelMaskViewModels)
            {
                mvm.Dispose();
            }

            base.Dispose();
        }

        private void AddChannelMask()
        {
            // by default enable all channels
            uint mask = 0;
            // Sets one low bit per channel in the single channel group, so three channels give
            // 0b111, which is 7.
            for (int i = 0; i < _configuration.SingleChannelGroup.Channels.Items.Count; i++)
            {
                mask |= 1u << i;
            }

            // Adding to the configuration list is enough, because the pipeline above creates the
            // matching view model.
            _configuration.ChannelMasks.Add(new ChannelMask() { Mask = mask });
        }
    }
}
