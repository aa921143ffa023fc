/*
 * Wraps one ChannelMask for display by mirroring its channel list into a read-only collection on
 * the main thread. Any change to the channel count or to the mask value re-runs a validation,
 * which sets an error message and a matching flag for the view. Name changes on the mask are
 * re-raised as this object's property notifications. The delete command passes the wrapped mask to
 * a callback supplied by the owner. Every subscription is collected in one composite disposable,
 * so Dispose stops all updates at once.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base.Channels;

namespace LorbeLix.MeasurementViews;

public sealed class ChannelMaskViewModel : NotifierPropertyChanged, IDisposable
{
    private readonly ChannelMask _channelMask;

    public string ImplicitName => _channelMask.ImplicitName;
    public string ExplicitName
    {
        get => _channelMask.ExplicitName;
        set => _channelMask.ExplicitName = value;
    }
    public ReadOnlyObservableCollection<SelectableMeasurementChannel> Channels { get; }

    private string? _channelSelectionError;

    public string? ChannelSelectionError
    {
        get => _channelSelectionError;
        private set => NotifyPropertyChanged(ref _channelSelectionError, value);
    }

    private bool _hasChannelSelectionError;

    public bool HasChannelSelectionError
    {
        get => _hasChannelSelectionError;
        private set => NotifyPropertyChanged(ref _hasChannelSelectionError, value);
    }

    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }

    private readonly CompositeDisposable
        _cleanup = [];

    public ChannelMaskViewModel(ChannelMask channelMask, Action<ChannelMask> delete)
    {
        _channelMask = channelMask;

        channelMask.Channels
            .Connect()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out var channels)
            .Subscribe()
            .DisposeWith(_cleanup);

        Channels = channels;

        // StartWith(0) runs validation once right away with an empty count, so the "must be added"
        // message shows until a real count arrives.
        channelMask.Channels.CountChanged
            .StartWith(0)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(count => { ValidateSelections(count, _channelMask.Mask); })
            .DisposeWith(_cleanup);

        // Reads the count from the bound collection, which is filled on the main thread, rather
        // than from the source list.
        _channelMask
            .WhenValueChanged(x => x.Mask)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(mask => { ValidateSelections(channels.Count, mask); })
            .DisposeWith(_cleanup);

        _channelMask
            .WhenAnyValue(mask => mask.ImplicitName)
            .Subscribe(_ => NotifyPropertyChanged(nameof(ImplicitName)))
            .DisposeWith(_cleanup);

        _channelMask
            .WhenAnyValue(mask => mask.ExplicitName)
            .Subscribe(_ => NotifyPropertyChanged(nameof(ExplicitName)))
            .DisposeWith(_cleanup);

        DeleteCommand = ReactiveCommand
            .Create(() => delete(_channelMask))
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// The empty-list check takes precedence: no channels gives "added" whatever the mask is, three
    /// channels with mask 0 give "selected", and any nonzero mask clears the message.
    /// </summary>
    private void ValidateSelections(int channelsCount, uint mask)
    {
        if (channelsCount == 0)
        {
            ChannelSelectionError = "At least one channel must be added.";
        }
        else if (mask == 0)
        {
            ChannelSelectionError = "At least one channel must be selected.";
        }
        else
        {
            ChannelSelectionError = null;
        }

        // Deriving the flag from the message keeps the two in step for the view's trigger.
        HasChannelSelectionError = ChannelSelectionError is not null;
    }

    public void Dispose() => _cleanup.Dispose();
}
