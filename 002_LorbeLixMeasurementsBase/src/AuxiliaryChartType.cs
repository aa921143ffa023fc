/*
 * Lists the auxiliary chart kinds: counter or frequency counter.
 */
namespace LorbeLix.Measurements.Base;

public enum AuxiliaryChartType
{
    Counter,
    FrequencyCounter
}
