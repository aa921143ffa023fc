/*
 * Defines a friendly exception that carries an unresolved measurement category together with the
 * name of the measurement involved.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public class MeasurementCategoryNotFoundException : FriendlyException
{
    public string MeasurementCategory { get; }
    
    public string MeasurementName { get; }
    
    /// <summary>
    /// The base message is fixed and does not include either argument.
    /// </summary>
    public MeasurementCategoryNotFoundException(string measurementCategory, string measurementName)
    : base("Measurement categoty not found.")
    {
        MeasurementCategory = measurementCategory;
        MeasurementName = measurementName;
    }
}
