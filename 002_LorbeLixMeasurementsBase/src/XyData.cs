/*
 * Holds paired x and y arrays of equal length and thins them by averaging runs of neighbouring
 * points. The constructor enforces the length match, so every instance, including the shared Empty
 * one, has X and Y aligned index for index. Decimate relies on that when it walks both arrays with
 * a single index.
 */
using System.Diagnostics.CodeAnalysis;

namespace LorbeLix.Measurements.Base;

[SuppressMessage(
    "Design",
    "CA1051:Do not declare visible instance fields",
    Justification = "Content class that gets serialized into JSON."
)]
public sealed class XyData {
    public XyData(double[] x, double[] y) {
        if (x.Length != y.Length) {
            throw new ArgumentException(
                $"{x.Length} x values do not match {y.Length} y values.",
                nameof(y)
            );
        }
        // The arrays are stored as given, not copied, so later writes by the caller show through X
        // and Y.
        X = x;
        Y = y;
    }

    /// <summary>x values (bin left edges or bin center)</summary>
    public double[] X { get; }

    /// <summary>y values</summary>
    public double[] Y { get; }

    public static XyData Empty { get; } = new([], []);

    public int Count => X.Length;

    public void Deconstruct(out double[] x, out double[] y) {
        x = X;
        y = Y;
    }

    /// <summary>
    /// Decimates the data to contain at most <paramref name="maxPointCount"/> point-values.
    /// </summary>
    // Result is a new instance so that the original data can re-use the original allocation.
    public XyData Decimate(int maxPointCount) {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxPointCount);

        // In this case the same instance is returned, so the result shares its arrays with this
        // one.
        if (X.Length <= maxPointCount) {
            return this; // nothing to do
        }

        // Ceiling division makes groupSize * maxPointCount >= X.Length, so the group count never
        // exceeds maxPointCount; for example, 10 points with a maximum of 4 give groupSize 3.
        var groupSize = (X.Length + maxPointCount - 1) / maxPointCount;

        // If groupSize == 3, then we have:
        //   .X = x0, x1, x2, x3, x4, x5, x6, x7, x8, x9, x10, x11, x12, x13
        //   .Y = y0, y1, y2, y3, y4, y5, y6, y7, y8, y9, y10, y11, y12, y13
        //
        // groupCount = (14 + 3 - 1) / 3 = 5
        //
        // The result should be:
        //  .X = (x0+x1+x2)/3, (x3+x4+x5)/3, (x6+x7+x8)/3, (x9+x10+x11)/3, (x12+x13)/2
        //  .Y = (y0+y1+y2)/3, (y3+y4+y5)/3, (y6+y7+y8)/3, (y9+y10+y11)/3,(y12+y13)/2
        //
        // (14 + 5 - 1) / 5 = 3
        var groupCount = (X.Length + groupSize - 1) / groupSize;

        var x = new double[groupCount];
        var y = new double[groupCount];

        for (var i = 0; i < groupCount; i++) {
            var bucketStart = i * groupSize;
            // The clamp lets the final group be shorter: in the 10-point example the groups hold
            // 3, 3, 3 and 1 points, giving 4 outputs.
            var bucketEnd = int.Min(bucketStart + groupSize, X.Length);

            var sumX = 0.0;
            var sumY = 0.0;
            for (var j = bucketStart; j < bucketEnd; j++) {
                sumX += X[j];
                sumY += Y[j];
            }

            // Dividing by the real bucket size rather than groupSize keeps the short last group a
            // true mean.
            var bucketSize = bucketEnd - bucketStart;
            x[i] = sumX / bucketSize;
            y[i] = sumY / bucketSize;
        }

        return new(x, y);
    }
}
