/*
 * Lifecycle states of a measurement: initialized, stopped, running or paused.
 */
namespace LorbeLix.Primitives;

public enum MeasurementState
{
    Initialized,
    Stopped,
    Running,
    Paused
}
