/*
 * A record struct of counter arrays; its generated equality compares array references, not their
 * contents.
 */
namespace LorbeLix.Measurements.Base;

public record struct FrequencyCounterDataSnapshot(
    Int64[]    Index,
    Int64[]    Time,
    Int64[][]  PeriodsCount,
    Double[][] Phase,
    Double[][] Frequency,
    Double[][] FrequencyInstanteneous
);
