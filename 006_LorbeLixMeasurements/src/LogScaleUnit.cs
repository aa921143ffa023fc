/*
 * Enumerates two logarithmic scale units, octave and decade, with default ordinal values.
 */
namespace LorbeLix.Measurements;

public enum LogScaleUnit
{
    Octave,
    Decade,
}
