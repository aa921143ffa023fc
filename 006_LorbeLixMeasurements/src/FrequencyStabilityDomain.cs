/*
 * Enumerates two frequency stability domains, Allan and Time, with default ordinal values.
 */
namespace LorbeLix.Measurements;

public enum FrequencyStabilityDomain
{
    Allan,
    Time,
}
