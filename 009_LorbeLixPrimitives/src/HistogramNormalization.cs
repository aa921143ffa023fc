/*
 * Chooses raw histogram counts or second-order coherence; the explicit value makes None 0 and
 * coherence 2. 1 is the count density that older saved settings may still hold.
 */
using System.ComponentModel;

namespace LorbeLix.Primitives;

public enum HistogramNormalization
{
    [Description("Raw counts")]
    None,
    [Description("Count density")]
    Physical = 1,
    [Description("Second-order coherence \u200A𝒈⁽²⁾")]
    SecondOrderCoherence = 2
}
