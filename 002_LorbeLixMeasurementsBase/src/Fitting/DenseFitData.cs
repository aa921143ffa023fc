/*
 * Exposes a sampled curve to fitting code and treats every slot whose y value does not convert to
 * a finite double as missing. Bounds reports the x range between the outermost defined samples.
 * Slice copies the defined samples inside an x window into an XyData as doubles. Both binary
 * searches assume x is sorted ascending.
 */
using System.Numerics;

namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// <see cref="IFitData"/> built from a dense set of samples. An x slot whose Y value
/// is not finite is considered 'undefined'.
/// </summary>
public sealed class DenseFitData<TY>(double[] x, TY[] y) : IFitData
    where TY : INumber<TY> {
    private double[] x = x;
    private TY[] y = y;

    public DataInterval? Bounds {
        get {
            var first = 0;
            while (first < x.Length && !IsDefined(first)) {
                first++;
            }
            if (first == x.Length) {
                return null;
            }

            var last = x.Length - 1;
            // This loop cannot run below zero, because the first loop proved that index first is
            // defined; for example, y = [NaN, 5, 6, NaN] over x = [1, 2, 3, 4] gives Bounds (2,
            // 3).
            while (!IsDefined(last)) {
                last--;
            }

            return new(x[first], x[last]);
        }
    }

    public XyData Slice(double? start, double? end) {
        var first = start.HasValue
            ? LowerBound(start.Value)
            : 0;
        // Both ends are inclusive: LowerBound keeps an x equal to start and UpperBound keeps an x
        // equal to end; if start exceeds end, then first >= last and the result is empty.
        var last = end.HasValue
            ? UpperBound(end.Value)
            : x.Length;

        // The counting pass lets the output arrays be allocated at their exact size before the
        // copy pass.
        var definedCount = 0;
        for (var i = first; i < last; i++) {
            if (IsDefined(i)) {
                definedCount++;
            }
        }

        var outX = new double[definedCount];
        var outY = new double[definedCount];

        var outIndex = 0;
        for (var i = first; i < last; i++) {
            if (IsDefined(i)) {
                outX[outIndex] = x[i];
                outY[outIndex] = double.CreateChecked(y[i]);
                outIndex++;
            }
        }

        return new(outX, outY);
    }

    /// <summary>
    /// NaN and both infinities count as undefined; an integer TY always converts to a finite value.
    /// </summary>
    private bool IsDefined(int index)
        => double.IsFinite(double.CreateChecked(y[index]));

    // First index with x[i] >= value.
    private int LowerBound(double value) {
        var lo = 0;
        var hi = x.Length;
        while (lo < hi) {
            var mid = (lo + hi) / 2;
            if (x[mid] < value) {
                lo = mid + 1;
            } else {
                hi = mid;
            }
        }
        return lo;
    }

    // First index with x[i] > value.
    private int UpperBound(double value) {
        var lo = 0;
        var hi = x.Length;
        while (lo < hi) {
            var mid = (lo + hi) / 2;
            if (x[mid] <= value) {
                lo = mid + 1;
            } else {
                hi = mid;
            }
        }
        return lo;
    }
}
