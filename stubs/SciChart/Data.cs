/*
 * Stand-in for the charting library's value ranges (namespace SciChart.Data.Model), written from the
 * program's calls. A range holds a minimum and a maximum, reports changes to them, compares by value,
 * and grows by fractions of its span (linearly, or in decades for a logarithmic axis).
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SciChart.Data.Model;

/// <summary>A range of chart values of any type.</summary>
public interface IRange : INotifyPropertyChanged
{
    IComparable Min { get; set; }

    IComparable Max { get; set; }

    IComparable Diff { get; }

    /// <summary>The same range with double bounds.</summary>
    DoubleRange AsDoubleRange();
}

/// <summary>A range whose bounds are of type <typeparamref name="T"/>.</summary>
public interface IRange<T> : IRange where T : IComparable
{
    new T Min { get; set; }

    new T Max { get; set; }

    new T Diff { get; }

    /// <summary>A new range widened below by minFraction and above by maxFraction of the span.</summary>
    IRange<T> GrowBy(double minFraction, double maxFraction);

    /// <summary>As <see cref="GrowBy"/>, with the span measured in powers of logBase.</summary>
    IRange<T> GrowByLog(double minFraction, double maxFraction, double logBase);
}

/// <summary>Shared part of the ranges: storage of the bounds and change notification.</summary>
public abstract class RangeBase<T> : IRange<T> where T : IComparable
{
    private T _min;
    private T _max;

    protected RangeBase(T min, T max)
    {
        _min = min;
        _max = max;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public T Min
    {
        get => _min;
        set => Set(ref _min, value);
    }

    public T Max
    {
        get => _max;
        set => Set(ref _max, value);
    }

    public abstract T Diff { get; }

    IComparable IRange.Min
    {
        get => _min;
        set => Min = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    IComparable IRange.Max
    {
        get => _max;
        set => Max = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    IComparable IRange.Diff => Diff;

    public abstract DoubleRange AsDoubleRange();

    public abstract IRange<T> GrowBy(double minFraction, double maxFraction);

    public abstract IRange<T> GrowByLog(double minFraction, double maxFraction, double logBase);

    public override bool Equals(object? obj) =>
        obj is RangeBase<T> other && other.GetType() == GetType() && Equals(other._min, _min) && Equals(other._max, _max);

    public override int GetHashCode() => HashCode.Combine(_min, _max);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}[Min={1}, Max={2}]", GetType().Name, _min, _max);

    private void Set(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Diff)));
    }
}

/// <summary>A range of doubles.</summary>
public class DoubleRange : RangeBase<double>
{
    public DoubleRange() : base(0, 0)
    {
    }

    public DoubleRange(double min, double max) : base(min, max)
    {
    }

    public override double Diff => Max - Min;

    public override DoubleRange AsDoubleRange() => this;

    public override IRange<double> GrowBy(double minFraction, double maxFraction)
    {
        var diff = Diff;
        return new DoubleRange(Min - minFraction * diff, Max + maxFraction * diff);
    }

    /// <summary>
    /// Grows in powers of logBase; with a base of 1 or less, or bounds that are not positive, the
    /// range grows linearly.
    /// </summary>
    public override IRange<double> GrowByLog(double minFraction, double maxFraction, double logBase)
    {
        if (!(logBase > 1) || !(Min > 0) || !(Max > 0))
        {
            return GrowBy(minFraction, maxFraction);
        }

        var logMin = Math.Log(Min, logBase);
        var logMax = Math.Log(Max, logBase);
        var logDiff = logMax - logMin;
        return new DoubleRange(Math.Pow(logBase, logMin - minFraction * logDiff), Math.Pow(logBase, logMax + maxFraction * logDiff));
    }
}

/// <summary>A range of point indices.</summary>
public class IndexRange : RangeBase<int>
{
    public IndexRange() : base(0, 0)
    {
    }

    public IndexRange(int min, int max) : base(min, max)
    {
    }

    public override int Diff => Max - Min;

    public override DoubleRange AsDoubleRange() => new(Min, Max);

    public override IRange<int> GrowBy(double minFraction, double maxFraction) =>
        new IndexRange((int)Math.Floor(Min - minFraction * Diff), (int)Math.Ceiling(Max + maxFraction * Diff));

    public override IRange<int> GrowByLog(double minFraction, double maxFraction, double logBase) =>
        GrowBy(minFraction, maxFraction);
}

/// <summary>Builds the range that fits values of a given type.</summary>
internal static class RangeFactory
{
    /// <summary>A <see cref="DoubleRange"/> for numeric bounds; null for bounds that are not numbers.</summary>
    public static IRange? Create(IComparable min, IComparable max) =>
        min is IConvertible && max is IConvertible && IsNumber(min) && IsNumber(max)
            ? new DoubleRange(Convert.ToDouble(min, CultureInfo.InvariantCulture), Convert.ToDouble(max, CultureInfo.InvariantCulture))
            : null;

    public static bool IsNumber(object value) => value is double or float or decimal or long or int or short or sbyte or ulong or uint or ushort or byte;

    /// <summary>The value as a double, NaN when it is not a number.</summary>
    public static double ToDouble(object? value) =>
        value is not null && IsNumber(value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : double.NaN;
}
