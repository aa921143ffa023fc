/*
 * Resolves a unit template such as "{y}/{x}" into a concrete UnitOfMeasure by substituting the x
 * and y axis units into its placeholders. Resolve first collects only the axis units the template
 * actually references, so an axis the template never names cannot affect the result. The static
 * instances cover the plain cases of no unit, the x unit, the y unit and y per x; any other
 * template string can be passed to the constructor.
 */
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base.Fitting;

/// <summary>
/// **What does the value of a fit parameter mean in different formals
/// ("1 + a" or "2 a - 1")** Different ways for complementing data of known unit with a new
/// parameter of known unit-expression:
/// * There may be a transformation between the unit of the multiplicand and the multiplier:
///     - a*x : x/s times s => x
///     - a/x : x/s divide s => s*s/x
/// * The multiplicand may be dimensionless:
///     - a + y : c+y => c
///     - f/x : 1/x => 1/x
/// * The complementing parameter may be dimensionless:
///     - exp(y) : exp(y/x) => y/x
/// * A exponentiable function or expression may also be multiplied (dimensionless or not)
///     - a*g2(x)
/// * Rotations of the x axis by a short angle: y0 +a*x0+k*x => y/x = k
/// => **The unit of a parameter is an expression. This expression transform the units of the
/// preceding function.**
/// </summary>
public sealed record ParameterUnit(string Template)
{
    /// <summary>
    /// This parameter has no unit. The value is a dimensionless number.
    /// </summary>
    public static ParameterUnit None { get; } = new("");

    /// <summary>
    /// This unit of this parameter is identical to the x unit. e.g. y ~ cₓ + y₀ results in y/x = c[x]
    /// </summary>
    public static ParameterUnit X { get; } = new("{x}");

    /// <summary>
    /// This unit of this parameter is identical to the y unit.
    /// </summary>
    public static ParameterUnit Y { get; } = new("{y}");

    /// <summary>
    /// This unit of this parameter is identical to the y unit / x unit. e.g. y ~ cₓ*x + y₀ results in y/x = c[y]/[x]
    /// </summary>
    public static ParameterUnit YPerX { get; } = new("{y}/{x}");

    /// <summary>
    /// Example: YPerX with y text "counts" and x text "s" gives "counts/s". None has no
    /// placeholders, so the list stays empty and the result is an empty text in Normal notation.
    /// </summary>
    public UnitOfMeasure Resolve(UnitOfMeasure x, UnitOfMeasure y)
    {
        List<UnitOfMeasure> unitsOfDependentVariables = [];

        // Plain substring checks, so a template naming an axis twice still adds that axis only
        // once.
        if (Template.Contains("{x}"))
        {
            unitsOfDependentVariables.Add(x);
        }

        if (Template.Contains("{y}"))
        {
            unitsOfDependentVariables.Add(y);
        }

        // If any referenced axis reports IsNone, the whole unit text is dropped rather than
        // substituted piecewise. Axes the template does not mention are ignored here.
        var unitText = unitsOfDependentVariables.Any(axis => axis.IsNone())
            ? ""
            : Template.Replace("{x}", x.Text)
                .Replace("{y}", y.Text);
        // Fraction notation on any referenced axis carries over to the combined unit; otherwise
        // the unit is Normal.
        var unitNotation = unitsOfDependentVariables.Any(axis => axis.Notation == UnitNotation.Fraction)
            ? UnitNotation.Fraction
            : UnitNotation.Normal;
        var unit = new UnitOfMeasure(unitText, unitNotation);

        return unit;
    }
}
