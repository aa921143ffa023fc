namespace LorbeLix.Measurements.Base
{
    /// <summary>
    /// Represents a snapshot of PulsePerSecondMonitor class
    /// </summary>
    public record struct PulsePerSecondMonitorDataSnapshot(long[] Indices, string[] UtcDates, bool[] Status, double[] ReferenceOffsets, double[][] SignalOffsets);
}
