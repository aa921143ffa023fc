/*
 * Filters the shared measurement pool into two live lists for one physical input: measurements
 * that reference the input at all, and measurements whose entry for it uses the same edge as the
 * edited channel. Each list is bound to a read-only collection, and every change set updates a
 * matching count property that raises change notification. The pool subscriptions last until
 * Dispose.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables.Fluent;
using DynamicData;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;

namespace LorbeLix.ChannelViews;

public class PhysicalChannelEditViewModel : ReactiveObject, IDisposable
{
    private readonly ReadOnlyObservableCollection<IMeasurement> _inputUsedByMeasurements;
    public ReadOnlyObservableCollection<IMeasurement> InputUsedByMeasurements
    {
        get => _inputUsedByMeasurements;
    }
    
    private readonly ReadOnlyObservableCollection<IMeasurement> _channelUsedByMeasurements;
    public ReadOnlyObservableCollection<IMeasurement> ChannelUsedByMeasurements
    {
        get => _channelUsedByMeasurements;
    }
    
    public int InputUsedByMeasurementsCount
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    public int ChannelUsedByMeasurementsCount
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    
    public MeasurementChannel MeasurementChannel { get; }

    public PhysicalChannel PhysicalChannel { get; }

    public bool IsVirtualDevice { get; }

    /// <summary>
    /// Resolved once per instance from the Splat locator, during field initialisation and before
    /// the constructor body runs.
    /// </summary>
    private readonly MeasurementPool _measurementPool = Locator.Current.GetService<MeasurementPool>().NotNull(); 
    private readonly System.Reactive.Disposables.CompositeDisposable _cleanup = new();
    
    public PhysicalChannelEditViewModel(MeasurementChannel channel)
    {
        var channelSource = channel.Channel;

        Checker.MustBe(channelSource is PhysicalChannel,
            "channelSource is PhysicalChannel");
        
        // Must be assigned before the filters are built, because the edge filter reads this
        // property each time it evaluates a measurement.
        MeasurementChannel = channel;
        PhysicalChannel = (PhysicalChannel)channelSource;
        // Read once here, so later changes to the instrument are not reflected.
        IsVirtualDevice = InstrumentsContext.MetaTimeTagger.Virtual;
    
        // Only the first entry that references this input is compared. A measurement without such
        // an entry gives null and is left out.
        _measurementPool.Connect()
            .Filter(meas =>
                meas.Configuration.AllChannels.Items.FirstOrDefault(ch => ch.Channel == channelSource)
                    ?.ChannelEdge
                == MeasurementChannel.ChannelEdge)
            .Bind(out _channelUsedByMeasurements)
            .Subscribe(_ => ChannelUsedByMeasurementsCount = _channelUsedByMeasurements.Count)
            .DisposeWith(_cleanup);

        _measurementPool.Connect()
            .Filter(meas => meas.Configuration.AllChannels.Items.Any(ch => ch.Channel == channelSource))
            .Bind(out _inputUsedByMeasurements)
            .Subscribe(_ => InputUsedByMeasurementsCount = _inputUsedByMeasurements.Count)
            .DisposeWith(_cleanup);
    }

    public void Dispose()
    {
        // Ends both pool subscriptions, which stops updates to the lists and the counts.
        _cleanup.Dispose();
    }
}
