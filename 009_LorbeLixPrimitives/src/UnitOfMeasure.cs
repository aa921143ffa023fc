/*
 * A unit as written next to a value ("s", "counts", "counts/s") with its notation; an empty text
 * means no unit.
 */
namespace LorbeLix.Primitives;

public sealed record UnitOfMeasure(string Text, UnitNotation Notation)
{
    public static UnitOfMeasure None { get; } = new("", UnitNotation.Normal);
    public static UnitOfMeasure Seconds { get; } = new("s", UnitNotation.Normal);
    public static UnitOfMeasure Counts { get; } = new("counts", UnitNotation.Normal);

    public bool IsNone() => Text.Length == 0;
}
