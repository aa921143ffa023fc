/*
 * Wraps a numeric value with optional bounds, a unit and an expected unit factor. Setting a
 * different value raises change notification and logs an error when the value is out of range, but
 * the value is still stored. ToString renders the value with its bounds and range membership. An
 * implicit conversion lets the wrapper be used as its raw value.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Measurements.Base;

/// <summary>
///     <para>A parameter of physical quantity that can have a Unit and an expected UnitFactor.</para>
/// </summary>
public class NumericParameter<T> : NotifierPropertyChanged where T : struct, IComparable
{
    public T Value { get => _value; set {
            // An equal value is ignored entirely: it raises no notification and runs no range
            // check.
            if (_value.CompareTo(value) != 0)
            {
                _value = value;
                NotifyPropertyChanged();

                // An out-of-range value is kept and only logged.
                if (!InRange())
                {
                    var message = $"Out of range, {this}.";
                    Context.Logger.LogError(message);
                }                
            } 
        }
    }
    private T _value;

    public T? MinValue { get; }

    public T? MaxValue { get; }

    public UnitType Unit { get; set; }
    public UnitFactor ExpectedUnitFactor { get; set; }

    public NumericParameter(T value, T? minValue, T? maxValue)
    {
        // Only int, long, double and ulong are accepted.
        Checker.MustBe(
            typeof(T) == typeof(int) || typeof(T) == typeof(long) ||
            typeof(T) == typeof(double) || typeof(T) == typeof(ulong));

        MinValue = minValue;
        MaxValue = maxValue;

        // The bounds are assigned before this, so the range check uses them. Because _value starts
        // at its default, passing that default here skips notification and logging.
        Value = value;
        Unit = UnitType.SampleCount;
        ExpectedUnitFactor = UnitFactor.Base;
    }

    private bool InRange()
    {
        if (MinValue.HasValue && Value.CompareTo(MinValue) < 0 ||
            MaxValue.HasValue && Value.CompareTo(MaxValue) > 0)
        {
            return false;
        }

        return true;
    }

    public override string ToString()
    {
        // The "n0" format rounds to whole units with group separators, e.g. 1234567 shows as
        // "1,234,567" under English culture.
        var value = $"{Value:n0}";
        if (MinValue is null && MaxValue is null)
        {
            return value;
        }

        string minValue = MinValue is null ? "-∞" : $"{MinValue:n0}";
        string maxValue = MaxValue is null ? "+∞" : $"{MaxValue:n0}";
        // For example, value 150 with bounds 0 and 100 renders as "150 ∉ [0 .. 100]".
        string inSymbol = InRange() ? "∈" : "∉";
        return $"{value} {inSymbol} [{minValue} .. {maxValue}]";
    }

    public static implicit operator T(NumericParameter<T> parameter) => parameter.Value;
}
