/*
 * Exposes optional bounds for the data and slices it between optional start and end limits.
 */
namespace LorbeLix.Measurements.Base.Fitting;

public interface IFitData
{
    DataInterval? Bounds { get; }
    XyData Slice(double? start, double? end);
}
