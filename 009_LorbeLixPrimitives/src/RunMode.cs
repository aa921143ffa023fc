/*
 * Run modes (free running, single or repeating), each labelled by a Description attribute.
 */
using System.ComponentModel;

namespace LorbeLix.Primitives;

public enum RunMode
{
    [Description("Free running")] Infinite,
    [Description("Single")] Once,
    [Description("Repeating")] Periodic
}
