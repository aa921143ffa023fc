/*
 * Names the signal edge a channel uses: rising or falling.
 */
namespace LorbeLix.Measurements.Base;

public enum ChannelEdge {
    Rising = 0,
    Falling = 1
}
