/*
 * Kinds of quantity handled: none, time, voltage or disk space.
 */
namespace LorbeLix.Primitives;

public enum UnitType
{
    NoUnit,
    Time,
    Voltage,
    DiskSpace
}
