/*
 * Enumerates optional chart features, such as log axes, legend and data export.
 */
namespace LorbeLix.Measurements.Base;

public enum ChartFeature {
    LogX = 0,
    LogY = 1,
    FixedRatio = 2,
    Legend = 3,
    TimeTrace = 4,
    DefaultSubchart = 5,
    ExportMainData = 6
}
