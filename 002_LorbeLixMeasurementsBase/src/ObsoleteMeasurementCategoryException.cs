using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Reports a configuration saved with a measurement category that is no longer supported.
/// </summary>
public class ObsoleteMeasurementCategoryException : FriendlyException
{
    /// <summary>
    /// Provides the name of the measurement where the exception happened.
    /// </summary>
    public string MeasurementName { get; }
    
    public ObsoleteMeasurementCategoryException(string measurementName) : base("Measurement category is obsolete.")
    {
        MeasurementName = measurementName;
    }
}
