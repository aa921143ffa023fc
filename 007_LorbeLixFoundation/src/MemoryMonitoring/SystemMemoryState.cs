/*
 * An immutable snapshot the memory monitor publishes: status, used percent, and used and total
 * gigabytes.
 */
namespace LorbeLix.Foundation.MemoryMonitoring;

/// <summary>
/// Filled from UsedCommitGb and TotalPageFileGb; a positional record, so instances compare by
/// value.
/// </summary>
public sealed record SystemMemoryState(
    SystemMemoryStatus Status,
    double UsedMemoryPercent,
    double UsedMemoryGb,
    double TotalMemoryGb
);
