/*
 * Keeps two live lists of the pool's measurements that reference the edited channel, each with a
 * count property kept in step. It also offers a command that asks the view to show channel
 * information. Both lists are wired once in the constructor and released in Dispose, which
 * subclasses override and chain to.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.ChannelViews;

public class EditChannelViewModel : ReactiveObject, IEditChannelViewModel, IDisposable
{
	public ReactiveCommand<Unit, Unit> ShowChannelInformationCommand { get; }

	public ReadOnlyObservableCollection<IMeasurement> InputUsedByMeasurements => _inputUsedByMeasurements;
	readonly ReadOnlyObservableCollection<IMeasurement> _inputUsedByMeasurements;

	public ReadOnlyObservableCollection<IMeasurement> ChannelUsedByMeasurements => _channelUsedByMeasurements;
	readonly ReadOnlyObservableCollection<IMeasurement> _channelUsedByMeasurements;

	private IChannelSource _channel;
	public IChannelSource Channel
	{
		get => _channel;
		set => this.RaiseAndSetIfChanged(ref _channel, value);
	}


	private int _inputUsedbyMeasurementsCount;
	public int InputUsedbyMeasurementsCount
	{
		get => _inputUsedbyMeasurementsCount;
		set => this.RaiseAndSetIfChanged(ref _inputUsedbyMeasurementsCount, value);
	}

	private int _channelUsedbyMeasurementsCount;
	public int ChannelUsedbyMeasurementsCount
	{
		get => _channelUsedbyMeasurementsCount;
		set => this.RaiseAndSetIfChanged(ref _channelUsedbyMeasurementsCount, value);
	}

	public Interaction<Unit, Unit> ShowChannelInformationInteraction { get; } = new();

	private readonly MeasurementPool _measurementPool = Locator.Current.GetService<MeasurementPool>().NotNull();
	private readonly CompositeDisposable _cleanup = [];

	private MeasurementChannel _measurementChannel;
	public MeasurementChannel MeasurementChannel
	{
		get => _measurementChannel;
		set => this.RaiseAndSetIfChanged(ref _measurementChannel, value);
	}

	public EditChannelViewModel(MeasurementChannel measurementChannel)
	{
		_channel = measurementChannel.Channel;
		_measurementChannel = measurementChannel;

		// Only the first configuration entry that uses this channel is checked. The measurement is
		// kept when that entry's ChannelEdge equals the MeasurementChannel's edge.
		_measurementPool.Connect().Filter(meas => meas.Configuration.AllChannels.Items.FirstOrDefault(ch => ch.Channel == _channel)?.ChannelEdge == MeasurementChannel.ChannelEdge)
			.Bind(out _channelUsedByMeasurements)
			.Do(_ => ChannelUsedbyMeasurementsCount = _channelUsedByMeasurements.Count)
			.Subscribe().DisposeWith(_cleanup);

		// Unlike the list above, any entry that references this channel counts, whatever its edge.
		_measurementPool.Connect().Filter(meas => meas.Configuration.AllChannels.Items.Any(ch => ch.Channel == _channel))
			.Bind(out _inputUsedByMeasurements)
			.Do(_ => InputUsedbyMeasurementsCount = _inputUsedByMeasurements.Count)
			.Subscribe().DisposeWith(_cleanup);

		// The command only triggers the interaction. The handler the view registers does the
		// showing, and ReactiveUI throws if none is registered.
		ShowChannelInformationCommand = ReactiveCommand.Create(() => { ShowChannelInformationInteraction.Handle(Unit.Default).Subscribe(); })
			.DisposeWith(_cleanup);
	}

	public virtual void Dispose()
	{
		_cleanup.Dispose();
	}
}
