/*
 * Enumerations shared across the program for axis scaling, corner positions, trace and histogram
 * modes, measurement and run states, notification severity, render priority and unit scaling.
 * Several members carry Description attributes that hold their display text.
 */
using System.ComponentModel;

namespace LorbeLix.Primitives;

public enum AxisType
{
   Linear,
   LogLog,
   LogX,
   LogY
}

public enum CornerPosition
{
   [Description("Top right")]
   TopRight,
   [Description("Top left")]
   TopLeft,
   [Description("Bottom left")]
   BottomLeft,
   [Description("Bottom right")]
   BottomRight
}

public enum FrequencyTrace
{
   [Description("Relative")]
   Relative,
   [Description("Absolute")]
   Absolute
}

public enum HeatmapPaletteType
{
   none,
   jet,
   viridis,
   cviridis,
   plasma
}

public enum HistogramNormalization
{
   /// <summary>
   /// None is 0 and SecondOrderCoherence is set explicitly to 2, so no member has the value 1, and
   /// stored or cast integers must use these values.
   /// </summary>
   [Description("Raw counts")]
   None,
   [Description("Second-order coherence \u200A𝒈⁽²⁾")]
   SecondOrderCoherence = 2
}

public enum MeasurementState
{
   Initialized,
   Stopped,
   Running,
   Paused
}

public enum NotificationSeverity
{
   Information,
   Warning,
   Error
}

public enum RenderPriority
{
   Low,
   Normal,
   High
}

public enum RunMode
{
   [Description("Free running")]
   Infinite,
   [Description("Single")]
   Once,
   [Description("Repeating")]
   Periodic
}

/// <summary>
/// Members are not in order of size because Tera follows Femto, so ordinal comparisons do not rank
/// magnitudes.
/// </summary>
public enum UnitFactor
{
   Giga,
   Mega,
   Kilo,
   One,
   Milli,
   Micro,
   Nano,
   Pico,
   Femto,
   Tera
}

public enum UnitType
{
   NoUnit,
   Time,
   Voltage,
   DiskSpace
}
