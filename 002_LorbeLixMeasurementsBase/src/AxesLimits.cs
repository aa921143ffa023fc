/*
 * Holds the four axis limits of a chart as change-notifying doubles that all start as NaN. The
 * named-literal number handling lets System.Text.Json write and read NaN and infinities, which it
 * otherwise rejects as numbers.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Stores the axis limits of a chart.
/// </summary>
[DebuggerDisplay("X: [{XMin} - {XMax}] x Y: [{YMin} - {YMax}]")]
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public class AxesLimits : NotifierPropertyChanged
{
    /// <summary>
    /// Lower X limit
    /// </summary>
    public double XMin
    {
        // NaN compares false with every number, so code comparing limits must test for it until a
        // value is set.
        get;
        set => NotifyPropertyChanged(ref field, value);
    } = double.NaN;

    /// <summary>
    /// Upper X limit
    /// </summary>
    public double XMax
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    } = double.NaN;

    /// <summary>
    /// Lower Y limit
    /// </summary>
    public double YMin
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    } = double.NaN;

    /// <summary>
    /// Upper Y limit
    /// </summary>
    public double YMax
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    } = double.NaN;
}
