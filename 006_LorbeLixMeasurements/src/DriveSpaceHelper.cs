/*
 * Reports free space on the drive whose name matches a given root and estimates how long the
 * running file writers on that drive need to fill it. Each call to GetTimeEstimateToFillDrive adds
 * up the sizes written so far, compares them with the previous call's totals and time, and
 * averages up to 120 recent estimates. Because the rate is taken between consecutive calls, the
 * helper must be polled repeatedly, and the first call after a reset only records a baseline.
 */
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using LorbeLix.Measurements.Base;
using Splat;

namespace LorbeLix.Measurements;

public class DriveSpaceHelper
{
    public DriveSpaceHelper(string root)
    {
        _rootDrive = root;
    }

    public double GetAvailableSpaceInWorkspace()
    {
        // NaN when no drive's name equals the root string.
        return GetDrive()?.AvailableFreeSpace ?? double.NaN;
    }

    public double GetTimeEstimateToFillDrive()
    {
        var measurementPool = Locator.Current.GetService<MeasurementStorage>().MeasurementPool;
        var fileWriters = measurementPool.List.Items
            .Where(m => m is FileWriterMeasurement && m.State == Primitives.MeasurementState.Running);
        var allFinished = true;
        ulong totalSize = 0;
        foreach (var fileWriterEntry in fileWriters)
        {
            // Exact string match of the directory's path root, so a directory under C:\ counts
            // only when the root was given as C:\.
            if (fileWriterEntry is FileWriterMeasurement fileWriter && Path.GetPathRoot(fileWriter.Configuration.Directory) == _rootDrive)
            {
                totalSize += fileWriter.GetTotalSize();
                allFinished = false;
            }
        }

        // No running writer targets this drive: all history is reset and positive infinity is
        // returned because the drive is not filling.
        if (allFinished)
        {
            _lastTime = null;
            _lastTotalSize = 0;
            _estimates.Clear();
            return double.PositiveInfinity;
        }

        var now = DateTime.Now;
        try
        {
            // First sample since a reset: it only sets the baseline in the finally block and
            // yields NaN.
            if (_lastTime is null)
            {
                _estimates.Clear();
                return double.NaN;
            }

            // Also keeps the unsigned subtraction below from wrapping when the total shrinks; the
            // baseline is still updated.
            if (totalSize <= _lastTotalSize || now <= _lastTime.Value)
            {
                return double.NaN;
            }

            // Example: 100,000,000 more bytes over 2 s gives 50,000,000 B/s; with 1,000,000,000
            // bytes free, the estimate is 20 s.
            var writtenBytesPerSecond = (totalSize - _lastTotalSize) / (now - _lastTime.Value).TotalSeconds;
            var available = GetAvailableSpaceInWorkspace();
            if (double.IsNaN(available)) { return double.NaN; }

            var estimate = available / writtenBytesPerSecond;
            // Sliding window: once 120 estimates are held, the oldest is dropped before the new
            // one is added.
            if (_estimates.Count == MaxEstimateCount)
            {
                _estimates.RemoveAt(0);
            }
            _estimates.Add(estimate);

            return _estimates.Average();
        }
        finally
        {
            // Runs on every return inside the try block, so the next call always compares against
            // this call's sample.
            _lastTime = now;
            _lastTotalSize = totalSize;
        }
    }

    private DriveInfo? GetDrive()
    {
        return DriveInfo.GetDrives().FirstOrDefault(d => d.Name == _rootDrive);
    }

    private DateTime? _lastTime;
    private ulong _lastTotalSize;
    private readonly string _rootDrive;
    private readonly List<double> _estimates = new();
    private const int MaxEstimateCount = 120;
}
