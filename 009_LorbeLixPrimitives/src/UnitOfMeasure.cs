/*
 * A unit as written next to a value ("s", "counts", "counts/s") with its notation; an empty text
 * means no unit.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Primitives;

public sealed record UnitOfMeasure(string Text, UnitNotation Notation)
{
    public static UnitOfMeasure None { get; } = new("", UnitNotation.Normal);
    public static UnitOfMeasure Seconds { get; } = new("s", UnitNotation.Normal);
    public static UnitOfMeasure Counts { get; } = new("counts", UnitNotation.Normal);

    public bool IsNone() => Text.Length == 0;

    /// <summary>
    /// "1.5 k" with "V" gives "1.5 kV"; with no unit the number stays as it is.
    /// </summary>
    public string AppendTo(string number) => IsNone() ? number : number.WithUnit(Text);
}
