/*
 * The visible span of a chart axis, and whether that axis is logarithmic.
 */
namespace LorbeLix.Widgets.Charting;

public sealed record VisibleChartRange(double Min, double Max, bool IsLogarithmic);
