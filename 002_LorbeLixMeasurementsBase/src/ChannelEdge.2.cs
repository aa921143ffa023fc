/*
 * Names the two edge directions of a channel signal: rising and falling.
 */
namespace LorbeLix.Measurements.Base;

public enum ChannelEdge
{
	Rising,
	Falling
}
