/*
 * Stores integer bin positions with integer values and turns a requested x range into evenly
 * spaced, averaged points. Slice snaps the range ends onto the step grid with ToBin, cuts the
 * matching run out of the sorted positions by binary search, and hands it to Densify, which groups
 * grid points into at most maxCellCount cells. Positions and step are integer units; every x that
 * leaves the class is multiplied by positionScale.
 */
namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// Evenly spaced, integer-binned sparse data for fitting. Loading and preparing the data until it
/// can be retrieved as this type is the job of the caller.
/// All positions are stored as multiples of 'positionScale' units.
/// </summary>
public sealed class SparseFitData : IFitData
{
    /// <summary>
    /// Must be sorted ascending for Array.BinarySearch, and values is read index for index
    /// alongside it.
    /// </summary>
    private long[] positions;
    private long[] values;
    private long step;
    private int maxCellCount;
    private double positionScale;

    public SparseFitData(long[] positions, long[] values, long step, int maxCellCount, double positionScale)
    {
        this.positions = positions;
        this.values = values;
        this.step = step;
        this.maxCellCount = maxCellCount;
        this.positionScale = positionScale;
    }

    public DataInterval? Bounds
    {
        get
        {
            if (positions.Length == 0)
            {
                return null;
            }

            var halfStep = step * positionScale;
            var lower = positions[0] * positionScale;
            var padding = lower - halfStep;
            // Padding that would fall below zero is dropped, and the first position itself becomes
            // the left bound. Example: positions 10 to 20, step 2 and positionScale 0.5 give the
            // interval [4, 11].
            var leftBound = padding >= 0 ? padding : lower;
            return new DataInterval(leftBound, positions[^1] * positionScale + halfStep);
        }
    }

    /// <summary>
    /// Resolve range and densify on demand.
    /// </summary>
    public XyData Slice(double? start, double? end)
    {
        if (positions.Length == 0 || positions[^1] - positions[0] < 0)
        {
            return XyData.Empty;
        }

        // Start rounds up and end rounds down onto the grid, so only grid points inside the
        // requested range are used. A missing end defaults to the outermost stored position.
        var leftBin = start is { } a ? ToBin(a, roundUp: true) : positions[0];
        var rightBin = end is { } b ? ToBin(b, roundUp: false) : positions[^1];
        // ToBin returns null when the range misses the data entirely. The case last < first arises
        // when the whole range lies between two neighbouring grid points.
        if (leftBin is not { } first || rightBin is not { } last || last < first)
        {
            return XyData.Empty;
        }

        // Array.BinarySearch returns the complement of the insertion point when the value is
        // absent, so ~index is the first stored position above it.
        var offset = IndexAtOrAbove(first);
        // Exclusive end: one past an exact match, or the insertion point otherwise, so the slice
        // includes last.
        var length = IndexAbove(last);
        var x = positions[offset..length];
        var y = values[offset..length];

        return Densify(x, y, first, last) ?? XyData.Empty;
    }

    /// <summary>
    /// Snap a position onto the resolutions integer multiples.
    /// </summary>
    private long? ToBin(double x, bool roundUp)
    {
        // A start beyond the last position or an end before the first cannot contain data. The
        // null makes Slice return empty.
        if (roundUp
                ? x > positions[^1] * positionScale
                : x < positions[0] * positionScale)
        {
            return null;
        }

        var exact = Math.Round(x / positionScale);
        var rawBin = exact <= positions[0]
            ? positions[0]
            : exact >= positions[^1]
                ? positions[^1]
                : (long)exact;

        // Integer division truncates toward positions[0], which snaps onto the step grid anchored
        // at the first position. Example: positions[0] 10, step 4, scale 1 and x 17 give 14, which
        // rounding up moves to 18 and rounding down keeps.
        var preliminary = positions[0] + (rawBin - positions[0]) / step * step;

        if (roundUp && preliminary * positionScale < x)
        {
            preliminary += step;
        }
        else if (!roundUp && preliminary * positionScale > x)
        {
            preliminary -= step;
        }

        // The one-step correction can leave the stored range, so the result is clamped back into
        // it.
        return Math.Clamp(preliminary, positions[0], positions[^1]);
    }

    private int IndexAtOrAbove(long position)
    {
        var index = Array.BinarySearch(positions, position);
        return index < 0 ? ~index : index;
    }

    private int IndexAbove(long position)
    {
        var index = Array.BinarySearch(positions, position);
        return index < 0 ? ~index : index + 1;
    }

    private XyData? Densify(long[] samplePositions, long[] sampleValues, long first, long last)
    {
        var sampleCount = int.Min(samplePositions.Length, sampleValues.Length);

        // Invalid configuration...
        if (step <= 0 || maxCellCount <= 0)
        {
            return null;
        }

        var span = last - first;

        if (span < 0)
        {
            return null;
        }

        // steps within the span
        var initialStepCount = span / step;

        // The bucket size below would overflow in this extreme case.
        if (initialStepCount == long.MaxValue && maxCellCount == 1)
        {
            return null;
        }

        // bucket is the number of grid steps per cell, chosen so cellCount never exceeds
        // maxCellCount. Example: 10 steps and maxCellCount 4 give bucket 3 and cellCount 4,
        // covering grid points 0–2, 3–5, 6–8 and 9–10.
        var bucket = 1 + initialStepCount / maxCellCount;
        var cellCount = (int)(initialStepCount / bucket) + 1;

        var xData = new double[cellCount];
        var yData = new double[cellCount];

        // Summing the values within a cell. They will then be normalized by division with their
        // weight = size of their cell.
        for (var i = 0; i < sampleCount; i++)
        {
            // The offset in steps, divided by bucket, picks the cell. Positions absent from the
            // sparse arrays simply add nothing.
            var cellIndex = (int)((samplePositions[i] - first) / step / bucket);
            yData[cellIndex] += sampleValues[i];
        }

        // Center the aggregated values in a cell and normalize by division. The last bucket may be smaller.
        for (var c = 0; c < cellCount; c++)
        {
            var startStep = c * bucket;
            var remaining = initialStepCount - startStep;
            // Dividing by the cell's number of grid points, not by the samples present, counts
            // absent positions as zero. The last cell takes the leftover points, 2 in the example
            // above, hence remaining + 1.
            var size = remaining >= bucket ? bucket : remaining + 1;
            // x is the midpoint between the cell's first and last grid point, e.g. grid points 0–2
            // centre on first + 1·step.
            xData[c] = (first + (startStep + (size - 1) / 2.0) * step) * positionScale;
            yData[c] /= size;
        }

        return new XyData(xData, yData);
    }
}
