/*
 * Selects plot axis scaling: linear, logarithmic on both axes, or on one axis.
 */
namespace LorbeLix.Primitives;

public enum AxisType
{
    Linear,
    LogLog,
    LogX,
    LogY
}
