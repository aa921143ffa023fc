/*
 * Lists the simulated signal types, and the Description attributes supply the display text for
 * each.
 */
using System.ComponentModel;

namespace LorbeLix.Measurements.Base.Channels;

public enum SimulationChannelType {
    [Description("Antibunching")]
    Antibunching,

    [Description("Histogram Fluorescence")]
    Fluorescence,

    [Description("DLS")]
    Dls
}
