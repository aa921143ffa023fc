/*
 * Records a channel source with its edge, head name and backend channel number.
 */
using LorbeLix.Measurements.Base.Channels;

namespace LorbeLix.Measurements.Base;

public record ChannelSnapshot(IChannelSource Channel, bool IsFalling, string HeadName, int BackendChannelNumber);
