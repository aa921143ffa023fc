/*
 * Presents one processor's configuration for editing: its channel groups, whether the processor is
 * running, and a single panel for editing one channel at a time. Each group in Configuration is
 * wrapped in a ChannelGroupViewModel on the main thread, and all of them share one filtered view
 * of the pool's channels. A delete request from any group goes back to
 * Configuration.RemoveChannelGroup, and the group count sets whether groups may be deleted.
 * EditChannelCommand and CycleEditingChannel both go through EditChannel, which replaces
 * EditingChannelViewModel. Subscriptions and commands are collected in _disposables and released
 * by Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using Splat;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;

namespace LorbeLix.MeasurementViews;

public class ProcessorConfigurationViewModel : ReactiveObject, IDisposable
{
  /// <summary>
  /// Resolved from the Splat locator when the object is created; it supplies the channels offered
  /// to every group.
  /// </summary>
  private readonly ChannelPool _channelPool = (Locator.Current.GetService<ChannelPool>()).NotNull();
  /// <summary>
  /// Protected so derived classes can register their own subscriptions; Dispose releases everything
  /// in it at once.
  /// </summary>
  protected readonly System.Reactive.Disposables.CompositeDisposable _disposables = new();
  private MeasurementChannel? _editingChannel;
  private IEditChannelViewModel? _editingChannelViewModel;
  private bool _isEditingChannel;
  private ToastMessageQueue _validationMessage = new();
  /// <summary>
  /// Follows Configuration.IsProcessorRunning and is updated on the main-thread scheduler.
  /// </summary>
  private readonly ObservableAsPropertyHelper<bool> _isProcessorRunning;


  public IProcessor Processor { get; }

  public ProcessorConfiguration Configuration { get; }

  public ReadOnlyObservableCollection<ChannelGroupViewModel> ChannelGroups { get; }
  /// <summary>
  /// Read once from ChannelOptions in the constructor, so later option changes are not reflected
  /// here.
  /// </summary>
  public bool CanAddChannelGroups { get; }


  /*
   The currently edited channel
   */
  public MeasurementChannel? EditingChannel
  {
    get => _editingChannel;
    set => this.RaiseAndSetIfChanged(ref _editingChannel, value);
  }

  public IEditChannelViewModel? EditingChannelViewModel
  {
    get => _editingChannelViewModel;
    // Only EditChannel assigns this, through RaiseAndSetAndDisposeIfChanged.
    private set => this.RaiseAndSetAndDisposeIfChanged(ref _editingChannelViewModel, value);
  }

  public bool IsEditingChannel
  {
    get => _isEditingChannel;
    set => this.RaiseAndSetIfChanged(ref _isEditingChannel, value);
  }


  /*
   Message queue for validation messages in the channel panel
   */
  public ToastMessageQueue ValidationMessage
  {
    get => _validationMessage;
    set => this.RaiseAndSetIfChanged(ref _validationMessage, value);
  }

  public bool IsProcessorRunning
  {
    get => _isProcessorRunning.Value;
  }


  public ReactiveCommand<Unit, Unit> AddChannelGroupCommand { get; }
  public ReactiveCommand<MeasurementChannel, Unit> EditChannelCommand { get; }

  public ProcessorConfigurationViewModel(IProcessor processor)
  {
    Processor = processor;
    Configuration = Processor.Configuration;

    // Starts as false until the first value arrives from the configuration.
    _isProcessorRunning = this.WhenAnyValue(vm =>
                                              vm.Configuration.IsProcessorRunning)
                              .ToProperty(this, vm => vm.IsProcessorRunning, false, RxSchedulers.MainThreadScheduler)
                              .DisposeWith(_disposables);

    CanAddChannelGroups = Configuration.ChannelOptions.CanAddChannelGroups;

    AddChannelGroupCommand = ReactiveCommand.Create(
                                                    () => { Configuration.AddChannelGroup(); }
                                                   ).DisposeWith(_disposables);

    EditChannelCommand     = ReactiveCommand.Create<MeasurementChannel>(EditChannel).DisposeWith(_disposables);

    // A single filtered source shared by every group; it keeps only pool channels for which
    // IsBefore(channel, processor) holds.
    var availableForProcessor =
      _channelPool.AvailableChannels.Connect()
                  .Filter(ch => _channelPool.IsBefore(ch, processor));

    // Source bound channel groups to the ChannelGroups list of this viewmodel using DynamicData library
    Configuration.ChannelGroups.Connect()
                 .Transform(group => new ChannelGroupViewModel(group, availableForProcessor)
                                     {
                                       IsRenameable = Configuration.ChannelOptions.CanAddChannelGroups
                                     })
                 .ObserveOn(RxSchedulers.MainThreadScheduler)
                 .DisposeMany()                // <-- dispose removed ChannelGroup ViewModels
                 .Bind(out var channelGroups)
                 .MergeMany(vm => vm.DeleteRequested)
                 .Subscribe(Configuration.RemoveChannelGroup)
                 .DisposeWith(_disposables);
    // Exposes the bound collection; removing a group from Configuration also removes its view
    // model from this list.
    ChannelGroups = channelGroups;

    Configuration.ChannelGroups.CountChanged
                 .ObserveOn(RxSchedulers.MainThreadScheduler)
                 .Subscribe(count =>
                            {
                              // With only one group left, the count is 1, so IsDeletable becomes
                              // false and the last group cannot be deleted; a second group makes
                              // every group deletable again.
                              var isDeletable = count > 1;
                              foreach (var group in ChannelGroups)
                                group.IsDeletable = isDeletable;
                            })
                 .DisposeWith(_disposables);
  }


  public virtual void Dispose()
  {
    _disposables.Dispose();
    // The edit view model is not in _disposables, so it is disposed here separately.
    EditingChannelViewModel?.Dispose();
  }

  /// <summary>
  /// Flattens all groups into one sequence in group order and moves the edit panel step places
  /// through it, wrapping at both ends; nothing happens when there are no channels.
  /// </summary>
  public void CycleEditingChannel(int step)
  {
    // all edit buttons should be tied to the same viewmodel for the edit channel panel
    // i.e. EditingChannelViewModel

    // turn tree into sequence
    var edit_channels = Configuration.ChannelGroups.Items.SelectMany(group => group.Channels.Items).ToArray();
    if (edit_channels.Length == 0)
      return;
    // find currently edited channel's current index
    var index_this = Array.IndexOf(edit_channels, EditingChannel);
    // With no channel being edited, IndexOf gives -1; for 4 channels, step +1 gives (-1+1+4)%4 =
    // 0, the first, and step -1 resets to 0 and gives (0-1+4)%4 = 3, the last.
    if (index_this < 0 && step < 0)
      index_this = 0;
    // add step and modulo
    // +N to avoid negativity
    var index_next = (index_this + step + edit_channels.Length) % edit_channels.Length;
    // Routed through EditChannel, so a target with no selected channel only shows a message and
    // leaves the current editing state as it is.
    EditChannel(edit_channels[index_next]);
  }

  /// <summary>
  /// Shared by EditChannelCommand and CycleEditingChannel.
  /// </summary>
  private void EditChannel(MeasurementChannel channel)
  {
    // report an error if no channel is selected yet
    if (channel.Channel == null)
    {
      ValidationMessage.Enqueue($"{channel.ChannelLabel} is not yet selected!");
      return;
    }

    // The channel is set first, then its new view model replaces the previous one, and only then
    // is the panel flagged as open.
    EditingChannel          = channel;
    EditingChannelViewModel = ChannelToViewModel.CreateChannelViewModel(channel);
    IsEditingChannel        = true;
  }
}
