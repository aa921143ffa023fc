/*
 * Lifecycle states of a measurement: initialized, stopped, running, paused, or ended by itself:
 * finished, or failed with an error.
 */
namespace LorbeLix.Primitives;

public enum MeasurementState
{
    Initialized,
    Stopped,
    Running,
    Paused,
    Finished,
    Failed
}
