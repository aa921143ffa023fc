namespace LorbeLix.Widgets;

/// <summary>Specifies how a numeric value should be formatted for display.</summary>
public enum ValueFormat
{
    /// <summary>Default formatting.</summary>
    Default,
    /// <summary>Uses metric prefixes (e.g., k, M, G).</summary>
    MetricPrefix,
    /// <summary>Formats the value as an integer (no decimal places).</summary>
    Integer,
    /// <summary>Formats the value as a decimal number.</summary>
    Decimal,
}
