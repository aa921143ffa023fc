/*
 * Lists the auxiliary chart kinds: counter, frequency counter or spectrum analyzer.
 */
namespace LorbeLix.Measurements.Base;

public enum AuxiliaryChartType
{
    Counter,
    FrequencyCounter,
    SpectrumAnalyzer
}
