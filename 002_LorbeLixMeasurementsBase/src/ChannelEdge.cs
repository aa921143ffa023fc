/*
 * Names the signal edge a channel uses: rising or falling, or none where the edge does not matter.
 */
namespace LorbeLix.Measurements.Base;

public enum ChannelEdge {
    Rising = 0,
    Falling = 1,
    None = 2
}
