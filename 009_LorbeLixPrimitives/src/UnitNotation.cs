/*
 * Chooses whether units are written as abbreviations or as full words.
 */
namespace LorbeLix.Primitives;

public enum UnitNotation
{
    Abbreviation,
    Word
}
