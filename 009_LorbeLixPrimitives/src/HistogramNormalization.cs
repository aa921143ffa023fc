/*
 * Chooses raw histogram counts or second-order coherence; the explicit value makes None 0 and
 * coherence 2, leaving 1 unused.
 */
using System.ComponentModel;

namespace LorbeLix.Primitives;

public enum HistogramNormalization
{
    [Description("Raw counts")]
    None,
    [Description("Second-order coherence \u200A𝒈⁽²⁾")]
    SecondOrderCoherence = 2
}
