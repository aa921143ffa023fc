/*
 * Notation choice for axis labels: scientific, metric, or none.
 */
namespace LorbeLix.Widgets.Charting;

public enum AxisLabelNotation
{
    Scientific,
    Metric,
    None,
}
