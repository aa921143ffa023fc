/*
 * Chooses whether units are written as abbreviations or as full words, and whether a unit is
 * written plainly or as a fraction.
 */
namespace LorbeLix.Primitives;

public enum UnitNotation
{
    Abbreviation,
    Word,
    Normal,
    Fraction
}
