/*
 * Backs the processor mini view with clone and delete commands. Cloning is handed to the
 * ProcessorPoolViewModel from the locator. Deleting asks the user to confirm and then removes the
 * processor from the pools.
 */
using System.Reactive;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using Splat;

namespace LorbeLix.MeasurementViews
{
    public class ProcessorMiniViewModel : ReactiveObject
    {
        private readonly Graph _graph = Locator.Current.GetService<Graph>();
        private readonly MeasurementPool _measurementPool = Locator.Current.GetService<MeasurementPool>();
        private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>();

        public ReactiveCommand<Unit, Unit> CloneProcessorCommand { get; }
        public ReactiveCommand<Unit, Unit> DeleteProcessorCommand { get; }
        public IProcessor Processor { get; }

        public ProcessorMiniViewModel(IProcessor processor)
        {
            Processor = processor;
            CloneProcessorCommand = ReactiveCommand.Create(CloneProcessor);
            DeleteProcessorCommand = ReactiveCommand.Create(DeleteProcessor);
        }

        private void CloneProcessor()
        {
            var processorPoolViewModel = Locator.Current.GetService<ProcessorPoolViewModel>();
            processorPoolViewModel.CloneProcessor(Processor.NotNull());
        }

        private void DeleteProcessor()
        {
            // With no processor set, this is reported through Checker and nothing is deleted.
            if (Processor is null)
            {
                Checker.ShouldNotBeHere();
                return;
            }

            // Everything the graph reaches from this processor, minus the first BFS entry, is
            // listed as affected in the prompt along with the processor's heads.
            var predecessors = _graph.GetPredecessorsInBfsOrder(Processor).Skip(1).ToList();
            if (!MessagingInteractions.ShowMessageBox(
                    StoryTeller.GetDeleteConfirmationText("Are you sure you want to delete '" + Processor.DisplayName + "'?", Processor.GetHeads(), predecessors),
                    "Delete processor",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) ?? false)
                return;

            // References held by measurements and channels are removed before the processor leaves
            // AvailableChannels. A No or a closed dialog returns before any of this.
            _measurementPool.RemoveReferencesToChannel(Processor);
            _channelPool.RemoveReferencesToChannel(Processor);
            _channelPool.AvailableChannels.Remove(Processor);
        }
    }
}
