/*
 * Names three frequency counter display modes, each labelled for display by a Description
 * attribute.
 */
using System.ComponentModel;

namespace LorbeLix.Measurements;

public enum FrequencyCounterDisplayMode
{
    [Description("Frequency")] Frequency,
    [Description("Cycles per sampling interval")] CyclesPerSamplingInterval,
    [Description("Phase")] Phase
}
