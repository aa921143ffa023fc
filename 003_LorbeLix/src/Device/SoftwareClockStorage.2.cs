/*
 * Settings record for a software clock with init-only properties; averaging periods defaults to
 * 1,000, input frequency to 10,000,000, and both channel strings start empty.
 */
namespace LorbeLix.Device;

public record SoftwareClockStorage
{
    public double? AveragingPeriods { get; init; } = 1_000;

    public long SynchronizationOffset { get; init; }

    public double? InputFrequency { get; init; } = 10_000_000;

    public bool IsClockOn { get; init; }

    public string SelectedChannelId { get; init; } = string.Empty;

    public string SelectedSynchronizationChannel { get; init; } = string.Empty;

    public static SoftwareClockStorage Default => new();
}
