/*
 * Holds the four axis bounds of a chart as change-notifying properties. Every bound starts as NaN,
 * and each setter goes through NotifyPropertyChanged so that bound views see edits.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using JetBrains.Annotations;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

[DebuggerDisplay("X: [{XMin} - {XMax}] x Y: [{YMin} - {YMax}]")]
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public class AxesLimits : NotifierPropertyChanged
{
    /// <summary>
    /// The NaN defaults can round-trip through System.Text.Json only because the class allows named
    /// floating-point literals.
    /// </summary>
    private double xMin = double.NaN;
    private double xMax = double.NaN;
    private double yMin = double.NaN;
    private double yMax = double.NaN;


    public double XMin
    {
        get => xMin;
        set => NotifyPropertyChanged(ref xMin, value);
    }


    public double XMax
    {
        get => xMax;
        set => NotifyPropertyChanged(ref xMax, value);
    }


    public double YMin
    {
        get => yMin;
        set => NotifyPropertyChanged(ref yMin, value);
    }


    public double YMax
    {
        get => yMax;
        set => NotifyPropertyChanged(ref yMax, value);
    }
}
