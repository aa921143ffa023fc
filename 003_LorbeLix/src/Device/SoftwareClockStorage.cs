/*
 * Holds the software-clock settings of one device as an immutable record; every property is
 * init-only, so values are changed by copying with a with-expression. Default builds a fresh
 * instance with the initial values on each access, so callers never share one.
 */
using LorbeLix.Instruments;

namespace LorbeLix.Device;

/// <summary>
/// Storage of Software clock state of a device
/// </summary>
public record SoftwareClockStorage
{
    /// <summary>
    /// Default clock state
    /// </summary>
    public static SoftwareClockStorage Default => new();
    
    /// <summary>
    /// Nullable like InputFrequency; a new record starts at 1e3 averaging periods.
    /// </summary>
    public double? AveragingPeriods { get; init; } = 1e3;
    
    /// <summary>
    /// Clock condition: Synchronization offset.
    /// </summary>
    public long SynchronizationOffset { get; init; } = 0;
    
    /// <summary>
    /// Clock condition: Expected input frequency.
    /// </summary>
    public double? InputFrequency { get; init; } = 1e7;
    
    /// <summary>
    /// Clock condition: Software clock on/off.
    /// </summary>
    public bool IsClockOn { get; init; } = false;
    
    /// <summary>
    /// Clock condition: Trigger channel.
    /// </summary>
    public string SelectedChannelId { get; init; } = "";
    
    /// <inheritdoc cref="TimeTagger.SoftwareClock.synchronize" />
    public string SelectedSynchronizationChannel { get; init; } = "";
}
