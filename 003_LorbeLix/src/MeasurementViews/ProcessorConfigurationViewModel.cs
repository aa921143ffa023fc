/*
 * Edits one processor's configuration. It mirrors the running state onto the main thread and turns
 * the configuration's channel groups into view models bound to a UI collection. It also adds and
 * deletes groups. Deleting goes through the protected head helpers: each head maps to a graph
 * vertex by its position, and the user sees the graph's dependents. Only after a Yes are the
 * head's references removed from the measurement and channel pools. All subscriptions share one
 * CompositeDisposable, which Dispose releases.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using Splat;

namespace LorbeLix.MeasurementViews
{
    public class ProcessorConfigurationViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Used both as each group view model's type name and as the headKind in delete prompts.
        /// </summary>
        private const string _groupTypeName = "channel group";
        private readonly ChannelPool _channelPool = Locator.Current.GetService<ChannelPool>().NotNull();
        private readonly MeasurementPool _measurementPool = Locator.Current.GetService<MeasurementPool>().NotNull();
        private readonly Graph _graph = Locator.Current.GetService<Graph>().NotNull();
        private readonly IMessagingInteractions _messaging = Locator.Current.GetService<IMessagingInteractions>().NotNull();
        private readonly ObservableAsPropertyHelper<bool> _isProcessorRunning;

        public IProcessor Processor { get; }
        public ProcessorConfiguration Configuration { get; }
        public ReadOnlyObservableCollection<ChannelGroupViewModel> ChannelGroups { get; }

        public bool CanAddChannelGroups { get; }
        public bool IsProcessorRunning => _isProcessorRunning.Value;
        public ReactiveCommand<Unit, Unit> AddChannelGroupCommand { get; }

        protected readonly CompositeDisposable _disposables = new();

        public ProcessorConfigurationViewModel(IProcessor processor)
        {
            Processor = processor;
            Configuration = Processor.Configuration;

            // Re-raised on the main thread so bindings to IsProcessorRunning update on the UI
            // thread even when the configuration changes elsewhere.
            _isProcessorRunning = this
                .WhenAnyValue(vm => vm.Configuration.IsProcessorRunning)
                .ToProperty(this, vm => vm.IsProcessorRunning, scheduler: RxSchedulers.MainThreadScheduler)
                .DisposeWith(_disposables);

            CanAddChannelGroups = Configuration.ChannelOptions.CanAddChannelGroups;
            AddChannelGroupCommand = ReactiveCommand.Create(() => { Configuration.AddChannelGroup(); }).DisposeWith(_disposables);

            // Each group view model may only choose from channels that IsBefore ranks ahead of
            // this processor, and the filter is reapplied as the pool changes.
            var availableForProcessor = _channelPool
                .AvailableChannels
                .Connect()
                .Filter(ch => _channelPool.IsBefore(ch, processor));

            // ObserveOn comes before DisposeMany and Bind so the bound collection only changes on
            // the main thread. DisposeMany disposes each group view model when its group leaves
            // the configuration.
            Configuration.ChannelGroups
                .Connect()
                .Transform(group => new ChannelGroupViewModel(group, availableForProcessor, DeleteChannelGroup)
                {
                    ChannelGroupTypeName = _groupTypeName,
                    IsRenameable = Configuration.ChannelOptions.CanAddChannelGroups
                })
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .DisposeMany()
                .Bind(out var channelGroups)
                .Subscribe()
                .DisposeWith(_disposables);

            ChannelGroups = channelGroups;

            // A configuration that allows adding groups must be multi-headed, because GetGraphHead
            // casts to MultiHeadedProcessorConfiguration when a group is deleted.
            if (CanAddChannelGroups && Configuration is not MultiHeadedProcessorConfiguration)
                Checker.ShouldNotBeHere("Multiple channel groups for single headed processor is not supported: Deletion logic is not defined.");

            Configuration.ChannelGroups.CountChanged
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(count =>
                {
                    // Groups are deletable only when there are two or more of them on a
                    // multi-headed configuration, so with a count of 1 the last group cannot be
                    // deleted.
                    var deletable = count > 1 && Configuration is MultiHeadedProcessorConfiguration;
                    foreach (var group in ChannelGroups)
                        group.IsDeletable = deletable;
                })
                .DisposeWith(_disposables);
        }

        public virtual void Dispose()
            => _disposables.Dispose();

        protected bool TryRemoveReferencesToHead(IProcessorHead head, string headKind, bool alwaysConfirm = false)
        {
            var graphHead = GetGraphHead(head);
            var dependents = FindDependents(new[] { graphHead });
            // With no dependents and alwaysConfirm false, the head is removed without a prompt.
            // DeleteChannelGroup passes true, so group deletion always asks.
            if (dependents.Count > 0 || alwaysConfirm)
            {
                var text = StoryTeller.GetDeleteConfirmationText(
                    $"Are you sure you want to delete {headKind} '{head.Name}' of '{Processor.DisplayName}'?",
                    new[] { graphHead },
                    dependents);

                if (!GetConfirmation(text, $"Delete {headKind}"))
                    return false;
            }

            RemoveReferencesToHeads(new[] { head });
            return true;
        }

        /// <summary>
        /// A null confirmationMessage skips the prompt and removes the references straight away.
        /// </summary>
        protected bool TryRemoveReferencesToHeads(IReadOnlyList<IProcessorHead> heads, string confirmationTitle, string? confirmationMessage)
        {
            if (confirmationMessage is not null && !GetConfirmation(confirmationMessage, confirmationTitle))
                return false;

            RemoveReferencesToHeads(heads);
            return true;
        }

        /// <summary>
        /// The first entry of the BFS walk is dropped, so for a single head the head itself is not
        /// counted among its dependents.
        /// </summary>
        protected List<IVertex> FindDependents(IEnumerable<Head> heads)
            => _graph.GetPredecessorsInBfsOrder(heads).Skip(1).ToList();

        protected Head GetGraphHead(IProcessorHead head)
        {
            // The head's position in ProcessorHeads is its graph index, so the third head becomes
            // Head(Processor.Id, 2). A head not in the list fails the check.
            var headIndex = ((MultiHeadedProcessorConfiguration)Configuration).ProcessorHeads.IndexOf(head);
            Checker.MustBe(headIndex >= 0, "headIndex >= 0");
            return new Head(Processor.Id, headIndex);
        }

        private bool GetConfirmation(string message, string title)
        {
            // A null dialog result, such as from closing the box, counts as No.
            return _messaging.ShowMessageBox(
                message,
                title,
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) ?? false;
        }

        private void RemoveReferencesToHeads(IEnumerable<IProcessorHead> heads)
        {
            foreach (var head in heads)
            {
                _measurementPool.RemoveReferencesToHead(Processor, head);
                _channelPool.RemoveReferencesToHead(Processor, head);
            }
        }

        private void DeleteChannelGroup(MeasurementChannelList group)
        {
            try
            {
                // References are removed while the group is still in the configuration, because
                // GetGraphHead looks up its index there. A declined prompt leaves everything
                // unchanged.
                if (!TryRemoveReferencesToHead(group, _groupTypeName, true))
                    return;

                Configuration.RemoveChannelGroup(group);
            }
            catch (Exception ex)
            {
                // Any failure is reported through Checker instead of propagating out of the delete
                // callback.
                Checker.ShouldNotBeHere(ex);
            }
        }
    }
}
