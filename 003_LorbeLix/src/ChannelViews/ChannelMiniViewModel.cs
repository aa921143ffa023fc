/*
 * Wraps one measurement channel for the compact row. It builds a channel selector for the channel
 * and derives a hint that explains why the channel's parameters cannot be edited here. It also
 * runs an edit popup. EditChannelCommand opens the popup only for an enabled channel that has a
 * selection and no hint. Opening the popup produces a physical-channel editor, and closing it sets
 * the editor back to null. The hint and the command's can-execute are both recomputed whenever the
 * selected channel changes, and Dispose releases everything created here.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.ChannelViews
{
    /// <summary>
    /// ViewModel that represents a <see cref="MeasurementChannel"/> in a compact view.
    /// </summary>
    /// <seealso cref="LorbeLix.Measurements.Base.MeasurementChannel"/>
    /// <seealso cref="LorbeLix.ChannelViews.ChannelMiniView"/>
    public sealed class ChannelMiniViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Collects the derived-property helpers and commands made in the constructor so that
        /// Dispose can release them in one call.
        /// </summary>
        private readonly CompositeDisposable _cleanup = new CompositeDisposable();
        private bool _isEditPopupOpen;
        private readonly ObservableAsPropertyHelper<PhysicalChannelEditViewModel> _editChannelViewModel;
        private readonly ObservableAsPropertyHelper<string> _notEditableReason;
        private bool _isHighlighted;

        /// <summary>
        /// Initializes ViewModel from a <see cref="LorbeLix.Measurements.Base.MeasurementChannel"/>
        /// </summary>
        /// <param name="channel">MeasurementChannel to create ViewModel from</param>
        public ChannelMiniViewModel(MeasurementChannel channel)
        {
            MeasurementChannel = channel;
            ChannelSelectorViewModel = new ChannelSelectorViewModel(MeasurementChannel, false);
            
            // Re-evaluated on every change of MeasurementChannel.Channel, and the value is
            // delivered on the main-thread scheduler.
            _notEditableReason = this.WhenAnyValue(x => x.MeasurementChannel.Channel).Select(_ => GetNotEditableReason(MeasurementChannel))
                .ToProperty(this, x => x.NotEditableReason, scheduler: RxSchedulers.MainThreadScheduler)
                .DisposeWith(_cleanup);
            
            // Opening the popup builds a fresh editor for the current channel, and closing it
            // yields null. So EditChannelViewModel is non-null only while the popup is open on a
            // physical channel. Opening it on a Simulation channel, for example, gives null from
            // CreateEditor.
            _editChannelViewModel = this.WhenAnyValue(x => x.IsEditPopupOpen)
                .Select(isOpen => !isOpen ? null : CreateEditor(MeasurementChannel))
                .DisposeSerial()
                .ToProperty(this, x => x.EditChannelViewModel)
                .DisposeWith(_cleanup);

            // The can-execute is true only for an enabled channel that has a selection and no
            // not-editable reason. For example, an enabled Physical channel gives true, while an
            // enabled Simulation channel or no channel gives false.
            var whenCanClick = this.WhenAnyValue(x => x.MeasurementChannel.IsEnabled, x => x.MeasurementChannel.Channel, (isEnabled, channelToEdit) => isEnabled && channelToEdit != null && GetNotEditableReason(MeasurementChannel) == null)
                .ObserveOn(RxSchedulers.MainThreadScheduler);
            // Only flips the flag. The editor itself is created by the IsEditPopupOpen pipeline
            // above.
            EditChannelCommand = ReactiveCommand.Create(() => { IsEditPopupOpen = true; }, whenCanClick).DisposeWith(_cleanup);
            // Has no can-execute condition, so the popup can be closed even if the channel was
            // disabled while it was open.
            CloseEditPopupCommand = ReactiveCommand.Create(() => { IsEditPopupOpen = false; }).DisposeWith(_cleanup);
        }

        /// <summary>
        /// Physical channels get an editor. Simulation channels, Virtual channels and an absent
        /// channel get null, and any other ChannelType value throws.
        /// </summary>
        private static PhysicalChannelEditViewModel CreateEditor(MeasurementChannel channel)
        {
            switch (channel.Channel?.ChannelType)
            {
                case ChannelType.Physical:
                    return new PhysicalChannelEditViewModel(channel);
                case ChannelType.Virtual:
                case null:
                    return null;
                default:
                    throw Checker.NewWrongPlaceException();
            }
        }

        /// <summary>
        /// Returns null when editing is allowed, which means a physical channel or no channel at
        /// all. Otherwise it returns a hint for the user. The processor case matches any remaining
        /// type whose channel implements IProcessor, and it comes before Simulation, so a
        /// Simulation processor gets the processor hint. A Virtual channel that is not a processor
        /// falls through to the generic message.
        /// </summary>
        private static string GetNotEditableReason(MeasurementChannel channel)
        {
            var channelToEdit = channel.Channel;
            switch (channelToEdit?.ChannelType)
            {
                case ChannelType.Physical:
                case null:
                    return null;
                case ChannelType _ when channelToEdit is IProcessor:
                    return "To edit processor parameters, go to the processor tab";
                case ChannelType.Virtual:
                    return "To view simulation parameters, switch to Home screen";
                default:
                    return "These parameters cannot be edited";
            }
        }
        
        /// <summary>
        /// MeasurementChannel instance that represents the settings of the linked Channel
        /// </summary>
        /// <seealso cref="LorbeLix.Measurements.Base.MeasurementChannel"/>
        public MeasurementChannel MeasurementChannel { get; }
        public ChannelSelectorViewModel ChannelSelectorViewModel { get; }

        /// <summary>
        /// Whether of not this object is currently highlighted via hover
        /// </summary>
        public bool IsHighlighted
        {
            get => _isHighlighted;
            set => this.RaiseAndSetIfChanged(ref _isHighlighted, value);
        }

        public bool IsEditPopupOpen
        {
            get => _isEditPopupOpen;
            set => this.RaiseAndSetIfChanged(ref _isEditPopupOpen, value);
        }

        public PhysicalChannelEditViewModel EditChannelViewModel => _editChannelViewModel.Value;

        public ReactiveCommand<Unit, Unit> EditChannelCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseEditPopupCommand { get; }
        public string NotEditableReason => _notEditableReason.Value;

        /// <summary>
        /// Releases the subscriptions and commands, then the selector view model, which this
        /// instance created in its constructor.
        /// </summary>
        public void Dispose()
        {
            _cleanup.Dispose();
            ChannelSelectorViewModel.Dispose();
        }
    }
}
