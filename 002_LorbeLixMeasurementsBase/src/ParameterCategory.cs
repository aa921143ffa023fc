/*
 * Names the categories that configuration parameters are grouped under.
 */
namespace LorbeLix.Measurements.Base;

public enum ParameterCategory
{
    Display
}
