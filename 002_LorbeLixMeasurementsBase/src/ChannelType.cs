/*
 * Classifies a channel's origin as physical, virtual or synthetic.
 */
namespace LorbeLix.Measurements.Base;

public enum ChannelType
{
    Physical,
    Virtual,
    Synthetic
}
