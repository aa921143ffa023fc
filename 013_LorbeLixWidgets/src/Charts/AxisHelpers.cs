/*
 * Axis types for zooming: axes with min/max limits, limiter side, zoom behaviour, and combinable
 * extent directions.
 */
using System;
using SciChart.Charting.Visuals.Axes;

namespace Charts;

public interface ILimitableAxis : IAxis
{
    double LimitMax { get; set; }
    double LimitMin { get; set; }
}

public enum LimiterType
{
    Max,
    Min,
}

public enum ZoomToBehavior
{
    Normal,
    Limits,
    ClearLimits
}

[Flags]
public enum ZoomToExtentDirection
{
    None = 0,
  
    YMax = 1,
    YMin = 2,
    XMax = 4,
    XMin = 8,

    /// <summary>
    /// Combines all four direction bits, giving 15.
    /// </summary>
    All = YMax | YMin | XMax | XMin,
}
