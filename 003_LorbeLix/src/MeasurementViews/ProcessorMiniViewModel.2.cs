/*
 * View model behind a processor's mini view, offering clone and delete commands. Clone hands the
 * processor to ProcessorPoolViewModel. Delete first shows a confirmation listing the processor's
 * predecessors in the graph, and only after a yes does it clear references in the measurement and
 * channel pools and remove the processor from the available channels.
 */
using System.Reactive;
using System.Windows;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;

namespace LorbeLix.MeasurementViews;

public class ProcessorMiniViewModel : ReactiveObject
{
  /// <summary>
  /// Resolved once at construction; the null-forgiving operator assumes these services are
  /// registered.
  /// </summary>
  private readonly Graph           _graph  = Locator.Current.GetService<Graph>()!;
  private readonly MeasurementPool _measurementPool = Locator.Current.GetService<MeasurementPool>()!;
  private readonly ChannelPool     _channelPool     = Locator.Current.GetService<ChannelPool>()!;

  // commands
  public ReactiveCommand<Unit, Unit> CloneProcessorCommand { get; }
  public ReactiveCommand<Unit, Unit> DeleteProcessorCommand { get; }

  public IProcessor Processor { get; }

  public ProcessorMiniViewModel(IProcessor processor)
  {
    Processor           = processor;
    CloneProcessorCommand  = ReactiveCommand.Create(CloneProcessor);
    DeleteProcessorCommand = ReactiveCommand.Create(DeleteProcessor);
  }

  private void CloneProcessor()
  {
    // The pool view model is looked up on every call rather than stored in a field.
    Locator.Current.GetService<ProcessorPoolViewModel>()!.CloneProcessor(Processor.NotNull());
  }

  private void DeleteProcessor()
  {
    // Processor is assigned only in the constructor, so it is null only if a caller passed null.
    if (Processor is null)
    {
      Checker.ShouldNotBeHere();
      return;
    }

    // Predecessors found by breadth-first search are passed to StoryTeller so the confirmation
    // text can list them.
    var all_participants = Algorithms.GetPredecessorsInBfsOrder(_graph, Processor);

    var answerDelete = MessagingInteractions.ShowMessageBox(
                                                            StoryTeller.GetDeleteConfirmationText(
                                                              $"Are you sure you want to delete '{Processor.DisplayName}'?",
                                                              Processor, all_participants), "Delete processor",
                                                            MessageBoxButton.YesNo, MessageBoxImage.Question);

    // stop if user says no
    if (answerDelete != true)
      return;

    // remove all reference before removing channel
    _measurementPool.RemoveReferencesToChannel(Processor);
    // The processor itself is passed as the channel, so both pools and AvailableChannels treat it
    // as a channel.
    _channelPool.RemoveReferencesToChannel(Processor);
    _channelPool.AvailableChannels.Remove(Processor);
  }
}
