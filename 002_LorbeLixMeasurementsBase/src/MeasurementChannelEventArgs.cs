/*
 * Event data that carries a channel and its index. Both are set once in the constructor and can
 * only be read afterwards.
 */
using System;

namespace LorbeLix.Measurements.Base;

public class MeasurementChannelEventArgs : EventArgs
{
	private MeasurementChannel _channel;
	private int _channelIndex;

	public MeasurementChannelEventArgs(MeasurementChannel channel, int channelIndex)
	{
		_channel = channel;
		_channelIndex = channelIndex;
	}

	public MeasurementChannel Channel => _channel;

	public int ChannelIndex => _channelIndex;
}
