/*
 * Metric prefix factors; Tera is declared last, so the numeric values don't follow magnitude.
 */
namespace LorbeLix.Primitives;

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
