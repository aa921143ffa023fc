/*
 * A closed interval that cannot be built empty.
 */
using System;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// An inclusive interval denoted by its limits `Min` and `Max`.
/// </summary>
public readonly record struct DataInterval : IEquatable<DataInterval>
{
    public DataInterval(double min, double max)
    {
        // Written as a negation so that NaN limits are rejected too, because every comparison with
        // NaN is false. min equal to max is allowed.
        if (!(min <= max))
        {
            throw new ArgumentException($"The interval from {min} to {max} is empty.");
        }

        Min = min;
        Max = max;
    }

    public double Min { get; }
    public double Max { get; }
}
