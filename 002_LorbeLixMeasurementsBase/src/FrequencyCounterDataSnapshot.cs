namespace LorbeLix.Measurements.Base
{
    /// <summary>
    /// Represents a snapshot of the FrequencyCounter class data.
    /// </summary>
    /// <remarks>This structure contains arrays that store various measurements and data from a
    /// FrequencyCounter instance. The data is organized per channel. Callers are responsible for
    /// validating array bounds and contents as needed.</remarks>
    public record struct FrequencyCounterDataSnapshot(long[] Index, long[] Time, long[][] PeriodsCount, double[][] Phase, double[][] Frequency, double[][] FrequencyInstanteneous);
}
