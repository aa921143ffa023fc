/*
 * Chooses relative or absolute frequency traces, each labelled by a Description attribute.
 */
using System.ComponentModel;

namespace LorbeLix.Primitives;

public enum FrequencyTrace
{
    [Description("Relative")]
    Relative,
    [Description("Absolute")]
    Absolute
}
