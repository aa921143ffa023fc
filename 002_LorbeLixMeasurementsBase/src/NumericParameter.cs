/*
 * Holds a numeric setting with optional lower and upper bounds, a unit and an expected unit
 * factor, and raises change notifications when the value changes. An out-of-range value is still
 * stored and is only logged as an error. SetValueClamped pulls a value into range first.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using System;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public class NumericParameter<T> : NotifierPropertyChanged where T : struct, IComparable
{
    private T _value;

    public T? MinValue { get; }
    public T? MaxValue { get; }

    public UnitType Unit { get; set; }
    public UnitFactor ExpectedUnitFactor { get; set; }

    public T Value
    {
        get { return _value; }
        set
        {
            // An equal value skips both the notification and the range check.
            if (_value.CompareTo(value) == 0)
            {
                return;
            }
            _value = value;
            NotifyPropertyChanged(nameof(Value));

            if (!InRange())
            {
                var error = $"Out of range, {this}.";
                Context.Logger.LogError(error);
            }
        }
    }

    public NumericParameter(T value, T? minValue, T? maxValue)
    {
        // Only int, long, double and ulong are accepted.
        Checker.MustBe(typeof(T) == typeof(int) || typeof(T) == typeof(long) || typeof(T) == typeof(double)
            || typeof(T) == typeof(ulong));
        // The order of the bounds is checked only when both are given.
        Checker.MustBe(minValue is not T min || maxValue is not T max || min.CompareTo(max) <= 0);

        MinValue = minValue;
        MaxValue = maxValue;
        // Assigning through the property range-checks the initial value. If it equals default(T),
        // the setter returns early and no check runs.
        Value = value;
        Unit = UnitType.NoUnit;
        ExpectedUnitFactor = UnitFactor.One;
    }

    /// <summary>
    /// With bounds [0 .. 10], 15 becomes 10, -3 becomes 0, and 4 is kept.
    /// </summary>
    public void SetValueClamped(T value)
    {
        if (MinValue is T minValue && value.CompareTo(minValue) < 0)
        {
            value = minValue;
        }
        else if (MaxValue is T maxValue && value.CompareTo(maxValue) > 0)
        {
            value = maxValue;
        }
        Value = value;
    }

    private bool InRange()
    {
        if (MinValue is T minValue && Value.CompareTo(minValue) < 0)
        {
            return false;
        }
        if (MaxValue is T maxValue && Value.CompareTo(maxValue) > 0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// For example, "5 ∈ [0 .. 10]", "15 ∉ [0 .. +∞]", or just "5" when there are no bounds.
    /// </summary>
    public override string ToString()
    {
        var valueString = FormattableString.Invariant($"{Value}");
        if (MinValue == null && MaxValue == null)
        {
            return valueString;
        }

        var minValueString = MinValue == null ? "-∞" : FormattableString.Invariant($"{MinValue}");
        var maxValueString = MaxValue == null ? "+∞" : FormattableString.Invariant($"{MaxValue}");
        var inOrNotIn = InRange() ? "∈" : "∉";
        return $"{valueString} {inOrNotIn} [{minValueString} .. {maxValueString}]";
    }

    public static implicit operator T(NumericParameter<T> parameter)
    {
        return parameter.Value;
    }
}
