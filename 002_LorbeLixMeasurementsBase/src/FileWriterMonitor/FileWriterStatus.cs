/*
 * A measurement's name, target drive root and cumulative bytes written.
 */
namespace LorbeLix.Measurements.Base.FileWriterMonitor;

public record FileWriterStatus(string MeasurementName, string DriveRoot, long TotalBytes);
